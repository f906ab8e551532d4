/*
 * Adds tree-node behaviour to SqlServer. A server can then appear in the settings tree, be edited
 * in the property grid as itself, and be sorted by name. It can also load version info for its
 * Database children on a background thread.
 */
using System;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Windows.Forms;
using Cydemex.CydemexPS.Server.Configuration.CydemexServerSettings.Connections;
using Plugin.Alias;
using System.Threading;

namespace Plugin.UI.Alias
{
    public class ExtendedSqlServer : SqlServer, IComparable<ExtendedSqlServer>, ISettingsNode, ICloneable 
    {
        private TreeNode node;

        public ExtendedSqlServer()
            : base()
        {}

        public ExtendedSqlServer(String name)
            : base()
        {
            this.ServerName = name;
        }

        /// <summary>
        /// Copies only the password, username, version and server name; any other base members keep
        /// their defaults.
        /// </summary>
        public ExtendedSqlServer(SqlServer server)
            : base()
        {
            this.Password = server.Password;
            this.Username = server.Username;
            this.Version = server.Version;
            this.ServerName = server.ServerName;
        }

        #region ISettingsNode Members

        [Browsable(false)]
        public object SettingsObject
        {
            get { return this; }
        }

        #endregion

        #region ICloneable Members

        public object Clone()
        {
            // Shallow copy: the clone shares the tree node with the original.
            return this.MemberwiseClone();
        }

        #endregion

        /// <summary>
        /// Sorts by server name with string.CompareTo; other must not be null.
        /// </summary>
        public int CompareTo(ExtendedSqlServer other)
        {
            return this.ServerName.CompareTo(other.ServerName);
        }

        /// <summary>
        /// Background thread at the lowest priority, so loading does not block the UI or keep the
        /// process alive.
        /// </summary>
        public void LoadExtendedInfo()
        {
            Thread t = new Thread(new ThreadStart(bgFill));
            t.IsBackground = true;
            t.Priority = ThreadPriority.Lowest;
            t.Start();
        }

        /// <summary>
        /// Visits only children tagged Database. Each of those finds this server again through its
        /// node's parent tag.
        /// </summary>
        private void bgFill()
        {
            if ( Node != null )
            {
                PluginInterface.ThreadSafe.TreeView.BeginUpdate(Node.TreeView);
                foreach (TreeNode child in Node.Nodes)
                {
                    if (child.Tag is Database)
                    {
                        Database db = (Database)child.Tag;
                        db.LoadExtendedInfo();
                    }
                }
                PluginInterface.ThreadSafe.TreeView.EndUpdate(Node.TreeView);
            }
        }

        [Browsable(false)]
        public string ExtendedInfo
        {
            // A server node has no extra info of its own.
            get { return string.Empty;}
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
                Node.Text = this.ToString();
        }
        #endregion

    }
}
