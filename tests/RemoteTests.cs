/*
 * Runs the Remote plug-in against a real service process. The first test connects, checks that the
 * service connector, service manager and configuration manager come back as remoting proxies, and
 * writes a customer through the proxied store into the service's own file. The second connects to
 * a port where nothing listens and expects nulls and a logged error. The third checks that each
 * assignment of the selected directory entry reaches every host subscriber. Each test builds its
 * plug-in through CreateRemote, which attaches a fresh host before initialization.
 */
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Runtime.Remoting;
using Cydemex.CydemexPS.Server.Configuration.CydemexServerSettings;
using Cydemex.CydemexPS.Server.Configuration.CydemexServerSettings.Connections;
using Host;
using Plugin.Remote;
using PluginInterface;
using Xunit;

namespace Tests
{
    public class RemoteTests
    {
        /// <summary>
        /// Adds the plug-in to the host first and only then calls Initialize, so the plug-in is
        /// already part of the host when it initializes.
        /// </summary>
        private static Remote CreateRemote(PluginHost host)
        {
            Remote remote = new Remote();
            host.Add(remote);
            remote.Initialize();
            return remote;
        }

        [Fact]
        public void ConnectsToTheServiceAndItsObjectsWorkThere()
        {
            using (ServiceProcess service = new ServiceProcess())
            {
                Remote remote = CreateRemote(new PluginHost(new string[0]));
                remote.ConnectoToCydemexPSService("localhost", service.Port);

                Assert.True(remote.CydemexPSServiceIsConnected);
                Assert.True(RemotingServices.IsTransparentProxy(remote.GetServiceConnector()));
                Assert.True(RemotingServices.IsTransparentProxy(remote.GetServiceManager()));
                ConfigurationManager configurationManager = remote.GetConfigurationManager();
                Assert.True(RemotingServices.IsTransparentProxy(configurationManager));

                ConfigurationStore store = configurationManager.Store;
                CustomerSettings customer = store.CreateCustomer();
                customer.CustomerName = "Kund i tjänsten";
                store.AddCustomer(customer);
                store.Save();
                // The save runs in the service process, so the name appearing in the service's
                // configuration file shows the store is the remote one and not the local file.
                Assert.Contains("Kund i tjänsten", File.ReadAllText(service.ConfigurationFile));

                remote.DisconnectFromCydemexPSService();
                Assert.False(remote.CydemexPSServiceIsConnected);
                // After disconnecting, GetConfigurationManager must return the same instance as
                // the local static accessor, so the plug-in has fallen back to the in-process
                // manager.
                Assert.Same(ConfigurationManager.GetConfigurationManager(), remote.GetConfigurationManager());
            }
        }

        [Fact]
        public void StaysDisconnectedAndLogsWhenNothingListens()
        {
            using (LogCapture log = new LogCapture())
            {
                Remote remote = CreateRemote(new PluginHost(new string[0]));
                // FreePort returns a port that was just released, so nothing is expected to answer
                // there and the connect attempt fails.
                remote.ConnectoToCydemexPSService("localhost", ServiceProcess.FreePort());

                Assert.False(remote.CydemexPSServiceIsConnected);
                Assert.Null(remote.GetServiceManager());
                Assert.Null(remote.GetConfigurationManager());
                // The message is matched by prefix because the port number follows "localhost:".
                Assert.Contains(log.Messages, m => m.StartsWith("ERROR Det gick inte att ansluta till CydemexPSService localhost:"));
            }
        }

        [Fact]
        public void SelectedDirectoryEntryReachesEveryListener()
        {
            PluginHost host = new PluginHost(new string[0]);
            Remote remote = CreateRemote(host);
            List<PluginEventArgs> first = new List<PluginEventArgs>();
            List<PluginEventArgs> second = new List<PluginEventArgs>();
            host.PluginEvent += (sender, e) => first.Add(e);
            host.PluginEvent += (sender, e) => second.Add(e);
            DirectoryEntry entry = new DirectoryEntry("LDAP://localhost/CN=Test");

            remote.DirectoryEntry = entry;
            // Assigning null is a second change, so each listener should receive two events: the
            // entry, then null.
            remote.DirectoryEntry = null;

            foreach (List<PluginEventArgs> received in new[] { first, second })
            {
                // Both lists are checked to show the host delivers to every handler, not only the
                // first; Cast throws if any other event type was raised.
                Assert.Equal(new[] { entry, null }, received.Cast<SelectedDirectoryEntryChangedEvent>().Select(e => e.NewSelection));
            }
        }
    }
}
