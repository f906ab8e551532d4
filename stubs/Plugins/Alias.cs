// Stand-in for the Alias plug-in that the host hands to Plugin.UI.Alias: it gives the
// configuration store (local, or a CydemexPS service's through the Remote plug-in when remote
// versions are configured), the selected connection, and the SQL servers on the network. The
// network scan stands in as a check of the names in appSetting SqlServers (default localhost):
// a name whose PostgreSQL port answers within a second is a SqlServer.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Cydemex.CydemexPS.Server.Configuration.CydemexServerSettings;
using Cydemex.CydemexPS.Server.Configuration.CydemexServerSettings.Connections;
using Cydemex.CydemexPS.Server.Configuration.RemotingSettings;
using log4net;
using PluginInterface;

namespace Plugin.Alias
{
    /// <summary>
    /// Fired through the host when the network scan is done.
    /// </summary>
    public class SqlServersScannedEvent : PluginEventArgs
    {
    }

    public class SqlServer : IComparable<SqlServer>
    {
        [DisplayName("Server")]
        public string ServerName { get; set; }

        [DisplayName("Användarnamn")]
        public string Username { get; set; }

        [DisplayName("Lösenord")]
        [PasswordPropertyText(true)]
        public string Password { get; set; }

        [ReadOnly(true)]
        public string Version { get; set; }

        public int CompareTo(SqlServer other)
        {
            return string.Compare(ServerName, other.ServerName, StringComparison.CurrentCulture);
        }

        public override string ToString()
        {
            return ServerName;
        }
    }

    public class Alias : PluginBase
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private const int PostgreSqlPort = 5432;

        private ConfigurationManager confManager;
        private ConfigurationStore connectionManager;
        private ConfigurationStore crudOperationsManager;
        private RemotingVersion currentDependendentBinPath;
        private ConnectionSettings selectedConnection;
        private List<SqlServer> sqlServers = new List<SqlServer>();

        #region Interface methods

        public override string Name
        {
            get { return "Alias"; }
        }

        public override string Description
        {
            get { return "Anslutningar till Cydemex-databaser."; }
        }

        public override string Author
        {
            get { return "Stand-in"; }
        }

        public override void Initialize()
        {
            Thread scan = new Thread(ScanSqlServers);
            scan.IsBackground = true;
            scan.Start();
        }

        public override void Dispose()
        {
        }

        #endregion

        #region Configuration

        private Plugin.Remote.Remote Remote
        {
            get { return (Plugin.Remote.Remote)Host.GetInstance(typeof(Plugin.Remote.Remote)); }
        }

        private bool HasVersions
        {
            get { return RemotingSettingClientManagement.GetDependentBinPaths().Length > 0; }
        }

        public ConfigurationManager ConfManager
        {
            get
            {
                if (confManager == null)
                    RefreshConnectionManager();
                return confManager;
            }
        }

        public ICydemexServerConnectionManager ConnectionManager
        {
            get { return connectionManager; }
        }

        public ICydemexServerConnectionCrudOperations CrudOperationsManager
        {
            get { return crudOperationsManager ?? (crudOperationsManager = Store); }
        }

        public RemotingVersion CurrentDependendentBinPath
        {
            get { return currentDependendentBinPath; }
            set { currentDependendentBinPath = value; }
        }

        public bool ConnectedToRemoteServer
        {
            get { return Remote.CydemexPSServiceIsConnected; }
        }

        public string ConnectedToRemoteServerInfo
        {
            get
            {
                if (!ConnectedToRemoteServer || currentDependendentBinPath == null)
                    return "Ingen CydemexPSService är ansluten.";
                return "Ansluten till CydemexPSService " + currentDependendentBinPath.Server + ":" + currentDependendentBinPath.Port
                    + " (version " + currentDependendentBinPath.Name + ").";
            }
        }

        /// <summary>
        /// With remote versions, connects to the chosen one (the first when none is chosen or it
        /// is gone); then takes the configuration manager and its store afresh.
        /// </summary>
        public void RefreshConnectionManager()
        {
            if (HasVersions)
            {
                RemotingVersion[] versions = RemotingSettingClientManagement.GetDependentBinPaths();
                RemotingVersion chosen = currentDependendentBinPath == null ? null : versions.FirstOrDefault(v => v.Name == currentDependendentBinPath.Name);
                currentDependendentBinPath = chosen ?? versions[0];
                Remote.ConnectoToCydemexPSService(currentDependendentBinPath.Server, currentDependendentBinPath.Port);
            }
            confManager = Remote.GetConfigurationManager() ?? ConfigurationManager.GetConfigurationManager();
            connectionManager = Store;
        }

        public void RefreshCrud()
        {
            crudOperationsManager = Store;
        }

        public void RefreshConnections()
        {
            if (connectionManager != null)
                connectionManager.Reload();
        }

        private ConfigurationStore Store
        {
            get
            {
                if (HasVersions && !ConnectedToRemoteServer)
                    return null;
                return ConfManager.Store;
            }
        }

        #endregion

        #region Connections

        public ConnectionSettings SelectedConnection
        {
            get { return selectedConnection; }
            set
            {
                selectedConnection = value;
                log.Info("Vald anslutning: " + (value == null ? "ingen" : value.Name));
            }
        }

        public void SelectConnection(string name)
        {
            if (connectionManager != null)
            {
                foreach (CustomerSettingsInfo info in connectionManager.EnumerateCustomerInfos())
                {
                    ConnectionSettings found = CrudOperationsManager.ReadCustomer(info.Guid).Connections.FirstOrDefault(c => c.Name == name);
                    if (found != null)
                    {
                        found.ParentGuid = info.Guid;
                        SelectedConnection = found;
                        return;
                    }
                }
            }
            log.Warn("Anslutningen " + name + " finns inte.");
        }

        #endregion

        #region SQL servers

        public List<SqlServer> SqlServers
        {
            get { lock (sqlServers) return new List<SqlServer>(sqlServers); }
        }

        public bool HasSqlServers
        {
            get { lock (sqlServers) return sqlServers.Count > 0; }
        }

        private void ScanSqlServers()
        {
            string names = System.Configuration.ConfigurationManager.AppSettings["SqlServers"] ?? "localhost";
            List<SqlServer> found = new List<SqlServer>();
            foreach (string name in names.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(n => n.Trim()))
            {
                try
                {
                    using (TcpClient client = new TcpClient())
                    {
                        if (client.ConnectAsync(name, PostgreSqlPort).Wait(1000))
                            found.Add(new SqlServer { ServerName = name });
                    }
                }
                catch (Exception ex)
                {
                    log.Debug("Servern " + name + " svarar inte.", ex);
                }
            }
            lock (sqlServers)
            {
                sqlServers.Clear();
                sqlServers.AddRange(found);
            }
            Host.FireEvent(this, new SqlServersScannedEvent());
        }

        #endregion
    }
}
