/*
 * Wraps one alias connection for the settings tree and hands the wrapped ConnectionSettings to the
 * property grid. LoadExtendedInfo connects with the alias's own server, database and credentials
 * and reads a version list through CydemexInfo. It then builds the node text and tooltip from that
 * list and the host header. ExtendedCustomerSettings calls it for each of its child connections
 * from a background thread.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Cydemex.CydemexPS.Server.Configuration.CydemexServerSettings.Connections;
using System.ComponentModel;
using System.Windows.Forms;
using Plugin.Alias;
using Plugin.CydemexInfo;
using Cydemex.CydemexPS.Server.DbCore;

namespace Plugin.UI.Alias
{
    public class ExtendedConnectionSettings : ISettingsNode, ICloneable
    {
        private ConnectionSettings connSettings;

        public ExtendedConnectionSettings(ConnectionSettings cs)
        {
            this.connSettings = cs;
        }

        public ConnectionSettings ConnectionSettings
        {
            get { return connSettings; }
            set { connSettings = value; }
        }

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

        private CydemexInfo.CydemexInfo cydemexInfo;
        private Plugin.Alias.Alias alias;
        private string extendedInfo;
        private List<Version> cydemexDbVersion;
        private TreeNode node;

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

        public override string ToString()
        {
            return this.ConnectionSettings.Name;
        }

        #region ISettingsNode Members
        public object SettingsObject
        {
            // The grid edits the wrapped settings directly, not this wrapper.
            get { return this.ConnectionSettings; }
        }
        #endregion

        #region ICloneable Members

        public object Clone()
        {
            // Clones the wrapped settings into a new wrapper; the node, cached helpers, versions
            // and extended info are not carried over.
            return new ExtendedConnectionSettings(connSettings.Clone());
        }

        #endregion

        /// <summary>
        /// Any failure gives "Dbversion:ej tillgänglig", including an empty version list, where
        /// indexing [0] throws. In that case the empty list stays stored, because it was assigned
        /// before the index failed. The tooltip and the host header suffix are built only when Node
        /// is set.
        /// </summary>
        public void LoadExtendedInfo()
        {
            try
            {
               using (DbCoreConnection conn = new DbCoreConnection(this.ConnectionSettings.Server, this.ConnectionSettings.Database, this.ConnectionSettings.Authentication.User, this.ConnectionSettings.Authentication.Password))
                {
                    cydemexDbVersion = this.CydemexInfo.ReadCydemexDBVersion(conn);
                    extendedInfo = "Dbversion:" + cydemexDbVersion[0];
                }
            }
            catch
            {
                extendedInfo = "Dbversion:ej tillgänglig";
            }

            if (Node != null)
            {
                StringBuilder tooltip = CreateTooltip();
                Node.ToolTipText = tooltip.ToString();
                RefreshNodeText();
            }
        }

        /// <summary>
        /// Reads the settings from Node.Tag rather than from this instance, and returns an empty
        /// builder if the tag is null. The lines are: name, "Dbversion", each version or "ej
        /// tillgänglig", then "Hostheader" and the header when it is not empty. It also appends "
        /// Hostheader:x" to extendedInfo; LoadExtendedInfo resets that value first, so repeated
        /// loads do not stack the suffix.
        /// </summary>
        private StringBuilder CreateTooltip()
        {
            StringBuilder tooltip = new StringBuilder(CydemexDbVersion.Count);
           
            if (Node.Tag != null)
            {
                tooltip.AppendLine(((ExtendedConnectionSettings)Node.Tag).ConnectionSettings.Name);
                tooltip.AppendLine("Dbversion");

                
                if ( CydemexDbVersion.Count == 0 )
                {
                    // With no versions and no host header, the text ends here without a trailing
                    // newline.
                    if (((ExtendedConnectionSettings)Node.Tag).ConnectionSettings.HostHeader != string.Empty)
                       tooltip.AppendLine("ej tillgänglig");
                    else
                        tooltip.Append("ej tillgänglig");
                }
                else
                {
                    foreach (Version v in CydemexDbVersion)
                    {
                        tooltip.AppendLine(v.ToString());
                    }
                }

                if (((ExtendedConnectionSettings)Node.Tag).ConnectionSettings.HostHeader != string.Empty)
                {
                    extendedInfo = extendedInfo + " Hostheader:" + ((ExtendedConnectionSettings)Node.Tag).ConnectionSettings.HostHeader;
                    tooltip.AppendLine("Hostheader");
                    tooltip.Append(((ExtendedConnectionSettings)Node.Tag).ConnectionSettings.HostHeader);
                }
                    
            }
            return tooltip;
        }

        [Browsable(false)]
        public string ExtendedInfo
        {
            get { return extendedInfo; }
        }

        /// <summary>
        /// Never returns null. Before any load it returns a new empty list that is not stored, so
        /// Count is 0.
        /// </summary>
        public List<Version> CydemexDbVersion
        {
            get 
            {
                if (cydemexDbVersion == null)
                    return new List<Version>();

                return cydemexDbVersion; 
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
                PluginInterface.ThreadSafe.SetText(Node, ToString() + " (" + this.ExtendedInfo + ")");
        }
        #endregion

    }
}
