using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel.Description;

namespace S7O.CommonServices
{
    /// <summary>
    /// The serializer behaviour the hosts add to an operation that has none: its serializers use its
    /// DataContractResolver, which Mono's DataContractSerializerOperationBehavior leaves out.
    /// </summary>
    public class TunnelServicesSerializerOperationBehavior : DataContractSerializerOperationBehavior
    {
        public TunnelServicesSerializerOperationBehavior(OperationDescription operation)
            : base(operation)
        {
        }

        public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes)
        {
            return new DataContractSerializer(type, name, ns, knownTypes, MaxItemsInObjectGraph,
                                              IgnoreExtensionDataObject, false, DataContractSurrogate, DataContractResolver);
        }
    }
}
