// Stand-in for the CydemexPS service: publishes one ServiceConnector over TCP at its full type
// name and runs until it is stopped.
//   mono Service.exe [port (8085)] [configuration file]
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using System.Threading;
using Cydemex.CydemexPS.Server.Configuration.CydemexServerSettings;
using Cydemex.CydemexPS.Server.CydemexPSServiceLib;
using log4net;
using log4net.Config;

namespace Service
{
    public static class Program
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static void Main(string[] args)
        {
            BasicConfigurator.Configure();
            int port = args.Length > 0 ? int.Parse(args[0]) : 8085;
            if (args.Length > 1)
                ConfigurationManager.ConfigurationFile = args[1];

            BinaryServerFormatterSinkProvider provider = new BinaryServerFormatterSinkProvider();
            provider.TypeFilterLevel = TypeFilterLevel.Full;
            IDictionary properties = new Hashtable();
            properties["port"] = port;
            ChannelServices.RegisterChannel(new TcpServerChannel(properties, provider), false);
            RemotingServices.Marshal(new ServiceConnector(), typeof(ServiceConnector).FullName);

            log.Info("CydemexPSService lyssnar på port " + port + ", konfiguration " + ConfigurationManager.ConfigurationFile + ".");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
