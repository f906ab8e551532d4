/*
 * Presents the management settings as the root of the settings tree and passes loading down to the
 * customer nodes. LoadExtendedInfo returns at once and leaves the work to a lowest-priority
 * background thread. That thread walks the root's direct child nodes and calls LoadExtendedInfo on
 * each customer, which in turn starts that customer's own alias-loading thread. Node must be
 * assigned before loading starts, because only the background thread reads it.
 */
using System;
using System.ComponentModel;
using Cydemex.CydemexPS.Server.Configuration.CydemexServerSettings.Connections;
using PluginInterface;
using System.Windows.Forms;
using System.Threading;

namespace Plugin.UI.Alias
{
    /// <summary>
    /// Root tree node wrapper for all customers, always shown with the fixed text "Kunder".
    /// </summary>
    public class ExtendedManagementSettings : ISettingsNode, ICloneable
    {
        private ManagementSettings managementSettings;
        private TreeNode node;

        public ExtendedManagementSettings(ManagementSettings managementSettings)
        {
            this.managementSettings = managementSettings;
        }

        public ManagementSettings ManagementSettings
        {
            get { return managementSettings; }
            set { managementSettings = value; }
        }

        public override string ToString()
        {
            return "Kunder";
        }

        #region ISettingsNode Members

        public object SettingsObject
        {
            get { return this.ManagementSettings; }
        }
        #endregion

        #region ICloneable Members

        public object Clone()
        {
            // The clone gets its own settings copy from ManagementSettings.Clone but no TreeNode,
            // so its Node stays null until assigned.
            return new ExtendedManagementSettings((ManagementSettings)this.ManagementSettings.Clone());
        }

        #endregion

        public void LoadExtendedInfo()
        {
            // Each customer in turn starts its own background thread, so the aliases of different
            // customers load concurrently.
            Thread t = new Thread(new ThreadStart(bgFill));
            t.IsBackground = true;
            t.Priority = ThreadPriority.Lowest;
            t.Start();
        }

        private void bgFill()
        {
            // Node is checked on the background thread, so a root that has not yet been attached
            // to the tree loads nothing.
            if (Node != null)
            {
                // The update pair brackets only the starting of the customer threads, which return
                // at once, so alias loading can continue after EndUpdate.
                ThreadSafe.TreeView.BeginUpdate(Node.TreeView);
                foreach (TreeNode child in Node.Nodes)
                {
                    // Only customer children are loaded; other tags are ignored.
                    if (child.Tag is ExtendedCustomerSettings)
                    {
                        ExtendedCustomerSettings instance = (ExtendedCustomerSettings)child.Tag;
                        instance.LoadExtendedInfo();
                    }
                }
                ThreadSafe.TreeView.EndUpdate(Node.TreeView);
            }
        }

        #region ISettingsNode Members

        [Browsable(false)]
        public TreeNode Node
        {
            get { return node; }
            set { node = value; }
        }

        public void RefreshNodeText()
        {
            if (Node != null)
                Node.Text = ToString();
        }

        #endregion

        public string ExtendedInfo
        {
            get { return "YALLA"; }
        }
    }
}
