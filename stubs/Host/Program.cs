// The example host: starts the window "Systemhantering" with the plug-ins.
//   mono Host.exe [/alias=NAME]
using System;
using System.Windows.Forms;
using log4net.Config;

namespace Host
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            BasicConfigurator.Configure();
            Application.EnableVisualStyles();
            Application.Run(new MainForm(args));
        }
    }
}
