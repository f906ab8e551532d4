/*
 * Holds one alias's server, database and user name, read once through BDEConfigReader when the
 * alias is constructed. The password is always left empty. A converted flag and the alias's tree
 * node decide the text that node shows.
 */
using System.Windows.Forms;

namespace Plugin.UI.Alias
{
    /// <summary>
    /// An old BDE alias as BDEConfigReader reads it from idapi32.cfg, to be converted into a
    /// connection.
    /// </summary>
    public class BDEAlias
    {
        private string aliasName;
        private string server;
        private string databasename;
        private string username;
        private string password;
        private bool converted;
        private TreeNode node;

        /// <summary>
        /// The values are read only here, so later changes to the configuration are not seen by
        /// this instance.
        /// </summary>
        public BDEAlias(string aliasName)
        {
            this.aliasName = aliasName;
            this.server = BDEConfigReader.ReadServerName(aliasName);
            this.databasename = BDEConfigReader.ReadDatabaseName(aliasName);
            this.username = BDEConfigReader.ReadKeyValue(aliasName, "USER NAME");
            this.password = string.Empty;
        }

        public string Server
        {
            get { return server; }
        }

        public string Databasename
        {
            get { return databasename; }
        }

        public string Username
        {
            get { return username; }
        }

        public string Password
        {
            get { return password; }
        }

        public TreeNode Node
        {
            get { return node; }
            set { node = value; }
        }

        /// <summary>
        /// The flag cannot be cleared, and the node keeps its old text until RefreshNodeText is
        /// called.
        /// </summary>
        public void MarkAsConverted()
        {
            converted = true;
        }

        /// <summary>
        /// This is the node's text: an alias named PROD shows as "PROD (konverterat)" once
        /// converted.
        /// </summary>
        public override string ToString()
        {
            if (converted)
                return aliasName + " (konverterat)";
            return aliasName;
        }

        public void RefreshNodeText()
        {
            // Without a node this does nothing.
            if (Node != null)
                PluginInterface.ThreadSafe.SetText(Node, ToString());
        }
    }
}
