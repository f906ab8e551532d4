/*
 * Wraps one customer's settings as a tree node whose children are that customer's connection
 * aliases. Loading extended info for the customer loads it for each child connection, one after
 * another, on a background thread.
 */
using System;
using System.ComponentModel;
using Cydemex.CydemexPS.Server.Configuration.CydemexServerSettings.Connections;
using PluginInterface;
using System.Windows.Forms;
using System.Threading;

namespace Plugin.UI.Alias
{
    public class ExtendedCustomerSettings : ISettingsNode, ICloneable
    {

        private CustomerSettings customerSettings;
        private TreeNode node;

        public ExtendedCustomerSettings(CustomerSettings customerSettings)
        {
            this.customerSettings = customerSettings;
        }

        public CustomerSettings CustomerSettings
        {
            get { return customerSettings; }
            set { customerSettings = value; }
        }

        public override string ToString()
        {
            return this.CustomerSettings.CustomerName;
        }

        #region ISettingsNode Members

        public object SettingsObject
        {
            get { return this.CustomerSettings; }
        }
        #endregion

        #region ICloneable Members

        public object Clone()
        {
            // Clones the wrapped customer settings into a new wrapper without the tree node.
            return new ExtendedCustomerSettings(this.CustomerSettings.Clone());
        }

        #endregion

        /// <summary>
        /// Starts a background thread at the lowest priority, so the UI stays responsive and the
        /// thread does not keep the process alive.
        /// </summary>
        public void LoadExtendedInfo()
        {
            Thread t = new Thread(new ThreadStart(bgFill));
            t.IsBackground = true;
            t.Priority = ThreadPriority.Lowest;
            t.Start();
        }

        /// <summary>
        /// Brackets the loop with BeginUpdate and EndUpdate through ThreadSafe, so the tree redraws
        /// once. Children whose tag is not an ExtendedConnectionSettings are skipped. Does nothing
        /// if Node is null.
        /// </summary>
        private void bgFill()
        {
            if (Node != null)
            {
                ThreadSafe.TreeView.BeginUpdate(Node.TreeView);
                foreach (TreeNode child in Node.Nodes)
                {
                    if (child.Tag is ExtendedConnectionSettings)
                    {
                        ExtendedConnectionSettings instance = (ExtendedConnectionSettings)child.Tag;
                        instance.LoadExtendedInfo();
                    }
                }
                ThreadSafe.TreeView.EndUpdate(Node.TreeView);
            }
        }

        [Browsable(false)]
        public string ExtendedInfo
        {
            // For example, three connections give "Kunden har 3 alias.".
            get { return "Kunden har " + this.CustomerSettings.Connections.Count + " alias."; }
        }

        #region ISettingsNode Members

        [Browsable(false)]
        public TreeNode Node
        {
            get { return this.node; }
            set { this.node = value; }
        }

        /// <summary>
        /// Sets the node text directly; the connection nodes go through ThreadSafe instead.
        /// </summary>
        public void RefreshNodeText()
        {
            if (Node != null)
                Node.Text = ToString();
        }

        #endregion
    }
}
