/*
 * Persists the client and the server configuration as two separate XML files, written and read
 * with one DataContractSerializer for Configuration. Reads and writes through this instance share
 * one lock, so a read never sees a file half written by this instance. A missing file reads as
 * null. A null configuration is refused with 206, and nothing is written.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using S7O.CommonServices.Tunnel;
using S7O.TunnelBasics.Trace;

namespace S7O.TunnelBasics.Config
{
    /// <summary>
    /// Stores the client and the server configuration as DataContract XML files in
    /// CommonApplicationData\S7TunnelService.
    /// </summary>
    public class ConfigurationController
    {
        private const string CLIENT_CONFIG_FILE = "ClientConfiguration.xml";
        private const string SERVER_CONFIG_FILE = "ServerConfiguration.xml";

        private static readonly ConfigurationController s_Instance = new ConfigurationController();

        /// <summary>
        /// CommonApplicationData is a machine-wide folder, so both files are shared by every user
        /// of the machine.
        /// </summary>
        private readonly string m_Folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "S7TunnelService");
        private readonly DataContractSerializer m_Serializer = new DataContractSerializer(typeof(Configuration));
        private readonly object m_Lock = new object();
        private readonly TraceManaged m_Trace = TraceManaged.GetTrace();

        public static ConfigurationController Instance
        {
            get { return s_Instance; }
        }

        /// <summary>
        /// The stored server configuration, or null when none is stored.
        /// </summary>
        public Configuration ReadServerConfig()
        {
            return Read(SERVER_CONFIG_FILE);
        }

        /// <summary>
        /// The stored client configuration, or null when none is stored.
        /// </summary>
        public Configuration ReadClientConfig()
        {
            return Read(CLIENT_CONFIG_FILE);
        }

        /// <returns>0, or 206 for null.</returns>
        public int WriteServerConfig(Configuration configuration)
        {
            return Write(SERVER_CONFIG_FILE, configuration);
        }

        /// <returns>0, or 206 for null.</returns>
        public int WriteClientConfig(Configuration configuration)
        {
            return Write(CLIENT_CONFIG_FILE, configuration);
        }

        private Configuration Read(string fileName)
        {
            var path = Path.Combine(m_Folder, fileName);
            lock (m_Lock)
            {
                // Only existence is checked. A file that is not valid XML, or does not hold a
                // Configuration, makes ReadObject or the cast throw, and that exception reaches
                // the caller.
                if (!File.Exists(path))
                {
                    m_Trace.Trace(TraceState.Error, "ConfigurationController.Read no configuration in " + path);
                    return null;
                }

                using (var stream = File.OpenRead(path))
                {
                    return (Configuration)m_Serializer.ReadObject(stream);
                }
            }
        }

        private int Write(string fileName, Configuration configuration)
        {
            m_Trace.Trace(TraceState.MethodCall, ">> ConfigurationController.Write " + fileName);
            if (configuration == null)
            {
                m_Trace.Trace(TraceState.Error, "<< ConfigurationController.Write no configuration given");
                return 206;
            }

            lock (m_Lock)
            {
                // Creates the folder on the first write; when the folder already exists, this does
                // nothing.
                Directory.CreateDirectory(m_Folder);
                // File.Create truncates an existing file, so each write replaces the whole stored
                // configuration.
                using (var stream = File.Create(Path.Combine(m_Folder, fileName)))
                {
                    m_Serializer.WriteObject(stream, configuration);
                }
            }

            return 0;
        }
    }
}
