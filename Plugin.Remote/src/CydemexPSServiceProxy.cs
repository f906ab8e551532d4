/*
 * Keeps a client-side .NET Remoting connection to a remote ServiceConnector reached over TCP at a
 * given server and port. Connect first makes sure a client TCP channel named after this proxy's
 * Guid is registered. It then gets a transparent proxy from a URL built from server, port and the
 * ServiceConnector type's full name, and calls IsAlive so an unreachable server throws now instead
 * of on later use. The connector is stored only after that call returns; failures are logged, not
 * thrown. ServiceManager and ConfigurationManager ask the stored connector on every get and return
 * null while it is unset.
 */
using System;
using Cydemex.CydemexPS.Server.CydemexPSServiceLib;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using log4net;
using Cydemex.CydemexPS.Server.Management;
using Cydemex.CydemexPS.Server.Configuration.CydemexServerSettings;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Channels.Ipc;

namespace Plugin.Remote
{
    public class CydemexPSServiceProxy
    {
        private ILog log;
        private ServiceConnector serviceConnector;

        public ServiceConnector ServiceConnector
        {
            get { return serviceConnector; }
            set { serviceConnector = value; }
        }

        public ServiceManager ServiceManager
        {
            get
            {
                if (serviceConnector != null)
                    return serviceConnector.GetServiceManager() as ServiceManager;
                else
                    return null;

            }
        }

        public ConfigurationManager ConfigurationManager
        {
            get
            {
                if (serviceConnector != null)
                    return serviceConnector.GetConfigurationManager() as ConfigurationManager;
                else
                    return null;
            }
        }

        /// <summary>
        /// Per-instance channel name: each proxy gets a fresh Guid, so two proxies register
        /// separate channels, and Disconnect removes only the one this instance registered.
        /// </summary>
        System.Guid guid = System.Guid.NewGuid();

        private string serverName;
        private string portName;

        public CydemexPSServiceProxy(ILog log, string serverName, string portName)
        {
            this.log = log;
            this.serverName = serverName;
            this.portName = portName;
        }

        public void Connect()
        {
            try
            {
                CreateChannel();

                // Create an instance of the remote object
                ServiceConnector connector = (ServiceConnector)Activator.GetObject(
                   typeof(ServiceConnector), "tcp://" + serverName + ":" + portName + "/" + typeof(ServiceConnector).FullName);

                // This branch returns before assignment, so serviceConnector keeps whatever value
                // it had.
                if (connector == null)
                {
                    log.Error("Det gick inte att ansluta till CydemexPSService " + serverName + ":" + portName + ".");
                    return;
                }
                else
                    connector.IsAlive();
                // Reached only after IsAlive returned; if that remote call throws, the catch logs
                // it and serviceConnector is left unchanged, which is null for a freshly built
                // proxy.
                this.serviceConnector = connector;
                log.Info("Du är ansluten till CydemexPSService " + serverName + ":" + portName + ".");
            }
            catch (Exception ex)
            {
                log.Error("Det gick inte att ansluta till CydemexPSService " + serverName + ":" + portName + ".", ex);
            }

        }

        public void Disconnect()
        {
            serviceConnector = null;
            // The proxy's own client channel goes with it.
            IChannel chnl = ChannelServices.GetChannel(guid.ToString());
            // The null check lets Disconnect run even when Connect never got as far as registering
            // the channel.
            if (chnl != null)
                ChannelServices.UnregisterChannel(chnl);
            log.Info("Du är inte ansluten till någon CydemexPSService.");
        }

        private void CreateChannel()
        {
            try
            {
                IChannel chnl = ChannelServices.GetChannel(guid.ToString());
                // GetChannel returns null when no channel by this name exists, so calling Connect
                // again reuses the registered channel instead of registering the same name twice,
                // which RegisterChannel rejects.
                if (chnl == null)
                {
                    chnl = RemotingChannelFactory.Client.CreateTcpChannelRemotingSettings(guid.ToString());
                    ChannelServices.RegisterChannel(chnl,false);
                }
            }
            catch (Exception ex)
            {
                // Only logged: Connect still goes on to request the remote object, and that
                // attempt then fails into its own catch.
                log.Error("Det gick inte att initiera channels med namn " + guid.ToString() + ".", ex);
            }
        }
    }
}
