/*
 * Represents one database under a SQL server node in the settings tree, and is itself the object
 * edited in the property grid. It holds its own credentials and sorts by name. On request it opens
 * a connection, reads a version list through CydemexInfo, and adds the first version to its node
 * text and tooltip. The server name comes from the parent node's tag. ExtendedSqlServer calls
 * LoadExtendedInfo from a background thread, which is why node text updates go through ThreadSafe.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Windows.Forms;
using Cydemex.CydemexPS.Server.Configuration.CydemexServerSettings.Connections;
using Plugin.Alias;
using Plugin.CydemexInfo;
using Cydemex.CydemexPS.Server.DbCore;

namespace Plugin.UI.Alias
{
    public class Database : IComparable<Database>, ISettingsNode, ICloneable
    {
        private string databaseName;
        /// <summary>
        /// Credentials start with built-in defaults that can be overwritten in the property grid;
        /// LoadExtendedInfo connects with whatever values these hold.
        /// </summary>
        private string username = "alwar";
        private string password = "PASSWORD_PLACEHOLDER";

        private CydemexInfo.CydemexInfo cydemexInfo;
        private Plugin.Alias.Alias alias;
        /// <summary>
        /// Null until a version has been read; ToString shows it in parentheses only when it is
        /// set.
        /// </summary>
        private string extendedInfo;
        
        private TreeNode node;

        public Database(String databaseName)
        {
            this.databaseName = databaseName;
        }

        [Description("Databasens namn.")]
        [ReadOnly(true)]
        [DisplayName("Databas")]
        [Category("1. Identitet")]
        public string DatabaseName
        {
            get { return databaseName; }
            set { databaseName = value; }
        }

        [DisplayName("Användarnamn")]
        [Category("2. Användaruppgifter")]
        [Description("Användarnamn till sql servern.")]
        [ReadOnly(false)]
        public string Username
        {
            get { return username; }
            set { username = value; }
        }

        [ReadOnly(false)]
        [PasswordPropertyText(true)]
        [Category("2. Användaruppgifter")]
        [DisplayName("Lösenord")]
        [Description("Lösenord till sql servern.")]
        public string Password
        {
            get { return password; }
            set { password = value; }
        }

        public override string ToString()
        {
            if (extendedInfo != null)
                return DatabaseName + " (" + this.ExtendedInfo + ")";
            else
                return DatabaseName;
        }

        #region IComparable<Database> Members
        /// <summary>
        /// Orders databases by name using string.CompareTo, which is culture-sensitive; other must
        /// not be null.
        /// </summary>
        public int  CompareTo(Database other)
        {
            return DatabaseName.CompareTo(other.DatabaseName);
        }
        #endregion

        #region ISettingsNode Members

        [Browsable(false)]
        public object SettingsObject
        {
            // Returns itself, so the property grid shows the attributed properties of this class.
            get { return this; }
        }

        #endregion

        #region ICloneable Members
        /// <summary>
        /// Shallow copy: the clone shares the tree node, the cached helpers and the extended info
        /// with the original until they are reassigned.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }
        #endregion

        [Browsable(false)]
        public CydemexInfo.CydemexInfo CydemexInfo
        {
            get
            {
                if (cydemexInfo == null)
                    cydemexInfo = (CydemexInfo.CydemexInfo)AliasUI.Instance.Host.GetInstance(typeof(CydemexInfo.CydemexInfo));
                return cydemexInfo;
            }
            set { cydemexInfo = value; }
        }
        
        [Browsable(false)]
        public Plugin.Alias.Alias Alias
        {
            get
            {
                if (alias == null)
                    alias = (Plugin.Alias.Alias)AliasUI.Instance.Host.PluginServices.GetInstance(typeof(Plugin.Alias.Alias));
                return alias;
            }
        }

        public void LoadExtendedInfo()
        {
            try
            {
                ExtendedSqlServer svr = (ExtendedSqlServer)Node.Parent.Tag;

                using (DbCoreConnection conn = new DbCoreConnection(svr.ServerName, DatabaseName, Username, Password ))
                {
                    List<Version> cydemexVersion = 
                        this.CydemexInfo.ReadCydemexDBVersion(conn);

                    if (cydemexVersion != null)
                        extendedInfo = cydemexVersion[0].ToString();
                }
            }
            catch
            {
                extendedInfo = null;
            }

            if (Node != null)
            {
                Node.ToolTipText = ExtendedInfo;
                RefreshNodeText();
            }
        }

        [Browsable(false)]
        public string ExtendedInfo
        {
            get { return extendedInfo; }
        }

        #region ISettingsNode Members

        [Browsable(false)]
        public TreeNode Node
        {
            get { return node; }
            set { node = value; }
        }

        /// <summary>
        /// Goes through ThreadSafe because this runs on the background loading thread.
        /// </summary>
        public void RefreshNodeText()
        {
            if (Node != null)
                PluginInterface.ThreadSafe.SetText(Node, ToString());
        }
        #endregion
    }
}
