// Stand-in for the remoting part of the CydemexPS server libraries: the objects the service
// publishes (ServiceConnector, ServiceManager), the client channel factory, and the remote
// versions (RemotingVersion), read from the XML file named by appSetting RemotingSettingsFile
// (relative to the program's folder):
//   <versions><version name="7.1" server="localhost" port="8085" /></versions>
// No file, or no version in it, means that the local configuration is used.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Xml;
using Cydemex.CydemexPS.Server.Configuration.CydemexServerSettings;
using Cydemex.CydemexPS.Server.Management;

namespace Cydemex.CydemexPS.Server.Management
{
    /// <summary>
    /// The service's own manager.
    /// </summary>
    public class ServiceManager : System.MarshalByRefObject
    {
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}

namespace Cydemex.CydemexPS.Server.CydemexPSServiceLib
{
    /// <summary>
    /// What the service publishes over TCP at its full type name.
    /// </summary>
    public class ServiceConnector : System.MarshalByRefObject
    {
        private readonly ServiceManager serviceManager = new ServiceManager();

        public override object InitializeLifetimeService()
        {
            return null;
        }

        public bool IsAlive()
        {
            return true;
        }

        public object GetServiceManager()
        {
            return serviceManager;
        }

        public object GetConfigurationManager()
        {
            return ConfigurationManager.GetConfigurationManager();
        }
    }

    public static class RemotingChannelFactory
    {
        public static class Client
        {
            /// <summary>
            /// A TCP client channel with the given name.
            /// </summary>
            public static IChannel CreateTcpChannelRemotingSettings(string name)
            {
                IDictionary properties = new Hashtable();
                properties["name"] = name;
                return new TcpClientChannel(properties, new BinaryClientFormatterSinkProvider());
            }
        }
    }
}

namespace Cydemex.CydemexPS.Server.Configuration.RemotingSettings
{
    [System.Serializable]
    public class RemotingVersion
    {
        public string Name { get; set; }
        public string Server { get; set; }
        public int Port { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }

    public static class RemotingSettings
    {
        public enum System
        {
            Systemhantering
        }

        public enum DelSystem
        {
            Ingen
        }
    }

    public static class RemotingSettingClientManagement
    {
        private static RemotingVersion[] versions;

        /// <summary>
        /// One system and part here, so the versions do not depend on the choice.
        /// </summary>
        public static void SetAktivtSystem(RemotingSettings.System system, RemotingSettings.DelSystem delSystem)
        {
        }

        public static RemotingVersion[] GetDependentBinPaths()
        {
            if (versions == null)
                versions = ReadVersions();
            return versions;
        }

        public static void ReloadConfiguration()
        {
            versions = null;
        }

        private static RemotingVersion[] ReadVersions()
        {
            List<RemotingVersion> read = new List<RemotingVersion>();
            string file = global::System.Configuration.ConfigurationManager.AppSettings["RemotingSettingsFile"];
            if (string.IsNullOrEmpty(file))
                return read.ToArray();
            file = Path.Combine(global::System.AppDomain.CurrentDomain.BaseDirectory, file);
            if (!File.Exists(file))
                return read.ToArray();
            XmlDocument document = new XmlDocument();
            document.Load(file);
            foreach (XmlElement version in document.SelectNodes("/versions/version"))
            {
                read.Add(new RemotingVersion
                {
                    Name = version.GetAttribute("name"),
                    Server = version.GetAttribute("server"),
                    Port = int.Parse(version.GetAttribute("port"))
                });
            }
            return read.ToArray();
        }
    }
}
