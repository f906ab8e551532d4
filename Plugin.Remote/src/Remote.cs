/*
 * A plugin that holds at most one proxy connection to the remote service, plus connection settings
 * and a selected directory entry for other plugins to use. ConnectoToCydemexPSService replaces any
 * current proxy: it disconnects the old one, builds a new proxy for the given server and port, and
 * connects it. The getters pass through to the current proxy and return null when there is none,
 * except GetConfigurationManager, which then falls back to a local ConfigurationManager. Setting
 * DirectoryEntry raises a SelectedDirectoryEntryChangedEvent through the host so listeners learn
 * of the new selection.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Management;
using log4net;
using PluginInterface;
using System.ComponentModel;
using System.DirectoryServices;
using Cydemex.CydemexPS.Server.Configuration.CydemexServerSettings;
using Cydemex.CydemexPS.Server.Management;
using Cydemex.CydemexPS.Server.CydemexPSServiceLib;
using System.Runtime.Remoting;

namespace Plugin.Remote
{
	/// <summary>
	/// A Plugin.
	/// </summary>
    public class Remote : PluginBase
    {
        /// <summary>
        /// One logger for all instances; it is also handed to each proxy, so the proxy's connect
        /// and disconnect messages are logged under this class.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public Remote()
		{
		}
			
		#region Interface methods

		/// <summary>
		/// Name of the plugin. 
		/// </summary>
		public override string Name 
		{ 
			get
			{
				return "Remote";
			}
		}
		/// <summary>
		/// Description of the plugin.
		/// </summary>
		public override string Description
		{
			get
			{
				return "Låter andra plugins köras remote på andra datorer via WMI.";
			}
		}
		/// <summary>
		/// Author of the plugin.
		/// </summary>
		public override string Author
		{
			get
			{
				return "Nils Bergström";
			}
		}
		/// <summary>
		/// Here you can initialize what you want such as eventlisteners.
		/// </summary>
		public override void Initialize()
		{

		}

		public override void Dispose()
		{

		}

		#endregion

        /// <summary>
        /// ComputerName, Port, Username, Password and Domain are plain storage; the connection
        /// methods in this class do not read them and take server and port as arguments instead.
        /// </summary>
        private string computerName;

        public string ComputerName
        {
            get { return computerName; }
            set { computerName = value; }
        }
        private int port;

        public int Port
        {
            get { return port; }
            set { port = value; }
        }
        private string username;

        public string Username
        {
            get { return username; }
            set { username = value; }
        }
        private string password;

        public string Password
        {
            get { return password; }
            set { password = value; }
        }
        private string domain;

        public string Domain
        {
            get { return domain; }
            set { domain = value; }
        }

        private DirectoryEntry directoryEntry;

        public DirectoryEntry DirectoryEntry
        {
            get { return directoryEntry; }
            set
            {
                directoryEntry = value;
                // Fires on every set, including null or the same entry again, and dereferences
                // base.Host, so the host must be in place before this setter is used.
                base.Host.FireEvent(this, new SelectedDirectoryEntryChangedEvent(value));
            }
        }

        public bool HasDirectoryEntry
        {
            get { return directoryEntry != null; }
        }

        private CydemexPSServiceProxy cydemexPSServiceProxy;

        public bool CydemexPSServiceIsConnected
        {
            get
            {
                try
                {
                    // With no proxy, or a proxy whose Connect failed and left ServiceConnector
                    // null, this throws a NullReferenceException; that exception and any failing
                    // remote call are caught and reported as false.
                    return cydemexPSServiceProxy.ServiceConnector.IsAlive();
                }
                catch
                {
                    return false;
                }
            }
        }

        public ServiceConnector GetServiceConnector()
        {
            // A proxy whose Connect failed also yields null here, because its connector was never
            // stored.
            if (cydemexPSServiceProxy != null)
                return cydemexPSServiceProxy.ServiceConnector;
            else
                return null;
        }

        public ServiceManager GetServiceManager()
        {
            if (cydemexPSServiceProxy != null)
                return cydemexPSServiceProxy.ServiceManager;
            else
                return null;
        }

        public ConfigurationManager GetConfigurationManager()
        {
            // With no proxy this falls back to ConfigurationManager.GetConfigurationManager(), but
            // a proxy whose Connect failed still returns null.
            if (cydemexPSServiceProxy != null)
                return cydemexPSServiceProxy.ConfigurationManager;
            else
                return ConfigurationManager.GetConfigurationManager();
        }

        public void ConnectoToCydemexPSService(string server, int port)
        {
            // Disconnecting first unregisters the old proxy's channel before the new proxy, with
            // its own Guid, registers another.
            if (cydemexPSServiceProxy != null)
                DisconnectFromCydemexPSService();
            cydemexPSServiceProxy = new CydemexPSServiceProxy(log, server, port.ToString());
            // Connect logs failures instead of throwing, so the proxy stays assigned even when the
            // connection failed; CydemexPSServiceIsConnected tells the two cases apart.
            cydemexPSServiceProxy.Connect();
        }

        /// <summary>
        /// Throws NullReferenceException if no proxy exists, so callers have to check first, as
        /// ConnectoToCydemexPSService does.
        /// </summary>
        public void DisconnectFromCydemexPSService()
        {
            cydemexPSServiceProxy.Disconnect();
            // Cleared so that the getters and CydemexPSServiceIsConnected report no connection
            // afterwards.
            cydemexPSServiceProxy = null;
        }
    }
}
