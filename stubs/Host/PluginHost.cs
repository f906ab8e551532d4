// The example host's implementation of the host interface: it holds the plug-ins, finds them by
// type and passes their events on.
using System;
using System.Collections.Generic;
using System.Linq;
using PluginInterface;

namespace Host
{
    public class PluginHost : IPluginHost
    {
        private readonly List<PluginBase> plugins = new List<PluginBase>();
        private readonly string[] arguments;

        public PluginHost(string[] arguments)
        {
            this.arguments = arguments;
        }

        public event PluginEventHandler PluginEvent;

        public string[] Arguments
        {
            get { return arguments; }
        }

        public IPluginServices PluginServices
        {
            get { return this; }
        }

        public List<PluginBase> Plugins
        {
            get { return plugins; }
        }

        public void Add(PluginBase plugin)
        {
            plugin.Host = this;
            plugins.Add(plugin);
        }

        public PluginBase GetInstance(Type type)
        {
            return plugins.FirstOrDefault(type.IsInstanceOfType);
        }

        /// <summary>
        /// The value of the first argument that starts with the prefix, or null.
        /// </summary>
        public string GetPartialArg(string prefix, string[] args)
        {
            string arg = args.FirstOrDefault(a => a.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            return arg == null ? null : arg.Substring(prefix.Length);
        }

        public void FireEvent(object sender, PluginEventArgs e)
        {
            PluginEventHandler handler = PluginEvent;
            if (handler != null)
                handler(sender, e);
        }
    }
}
