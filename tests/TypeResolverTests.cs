/*
 * Writes a ConfigurationServiceResponse, whose Data is typed object, through a
 * DataContractSerializer that uses TunnelServicesTypeResolver, then reads it back to see which
 * payload types the resolver lets through.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using S7O.CommonServices;
using S7O.CommonServices.Tunnel;
using Xunit;

namespace S7O.Tests
{
    public class TypeResolverTests
    {
        private static object RoundTrip(object value)
        {
            var serializer = new DataContractSerializer(typeof(ConfigurationServiceResponse),
                new DataContractSerializerSettings { DataContractResolver = new TunnelServicesTypeResolver() });
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, new ConfigurationServiceResponse { Data = value });
                // The stream is rewound so ReadObject starts at the beginning of what WriteObject
                // just wrote.
                stream.Position = 0;
                return ((ConfigurationServiceResponse)serializer.ReadObject(stream)).Data;
            }
        }

        [Fact]
        public void ConfigurationCrossesAsDataAndForeignTypesDoNot()
        {
            var configuration = new Configuration();
            configuration.EndPoints.Tcp.Port = 4711;
            var back = Assert.IsType<Configuration>(RoundTrip(configuration));
            Assert.Equal(4711, back.EndPoints.Tcp.Port);
            // The test never sets FaultReconnectRetries, yet 3 comes back.
            Assert.Equal(3, back.System.FaultReconnectRetries);

            // An array of CertificateData crosses as well, and its single element survives.
            Assert.Single(Assert.IsType<CertificateData[]>(RoundTrip(new[] { new CertificateData() })));
            // Foreign is a data contract that the resolver does not handle, so the round trip
            // throws SerializationException.
            Assert.Throws<SerializationException>(() => RoundTrip(new Foreign()));
        }

        [DataContract]
        public class Foreign
        {
        }
    }
}
