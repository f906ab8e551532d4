/*
 * Docked WinForms editor that shows a tree with three fixed root nodes: customers with their
 * connection aliases, favorite servers, and SQL servers found on the network. Loading fills these
 * roots from the plugin's Crud and ConnectionManager services, from FavoriteServers, and from the
 * plugin's scanned server list. Selecting a node whose Tag is an ISettingsNode shows its settings
 * object in the property grid and keeps a clone, so Cancel can put the unedited values back. An
 * enabled Save button is the shared "unsaved edits" flag, checked before select, expand and
 * delete. Save picks a Propagate method by the Tag's type, and _newItem decides between Add and
 * Update.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Reflection;
using System.Runtime.Remoting;
using System.Threading;
using System.Windows.Forms;
using Cydemex.CydemexPS.Server.Configuration.CydemexPSWebbSettings;
using Cydemex.CydemexPS.Server.Configuration.CydemexServerSettings.Connections;
using Cydemex.CydemexPS.Server.Configuration.Utilities;
using Cydemex.CydemexPS.Server.DbCore;
using Plugin.Alias;
using PluginInterface;
using WeifenLuo.WinFormsUI.Docking;
using log4net;

#endregion

namespace Plugin.UI.Alias
{
    public class AliasManager : DockContent
    {
        /// <summary>
        /// Root nodes cached by the CustomersNode, FavoritesNode and NetworkNode properties after
        /// the first lookup by node Name. Nothing clears the cache, so the roots built in
        /// InitializeComponent must stay in the tree while the form lives.
        /// </summary>
        private TreeNode _customersNode;
        private TreeNode _favoritesNode;
        private TreeNode _networkNode;
        /// <summary>
        /// Server node whose databases were last requested; every selection of an ExtendedSqlServer
        /// node overwrites it before a new listing thread starts.
        /// </summary>
        private TreeNode _sqlDatabasesNode;
        private ToolStripItemCollection _cutSettings;
        private readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// True while the selected node is a freshly created item that is not stored yet. The
        /// Propagate methods then call Add instead of Update, and PrepareCancel removes the node
        /// instead of just restoring values.
        /// </summary>
        private bool _newItem;
        /// <summary>
        /// Name prompt for new favorite servers, created in the Load handler, reused for every
        /// prompt and disposed in FormClosed.
        /// </summary>
        private InputBox _newServerName;
        private Thread _sqlDatabaseThread;
        private readonly AliasUI _plugin;
        /// <summary>
        /// Clone of the selected settings node, taken when it is selected; PrepareCancel puts it
        /// back as the node's Tag to discard grid edits.
        /// </summary>
        private ISettingsNode _previousSettingsNode;

        /// <summary>
        /// Owns the context menu and the image list, so that Dispose releases them together.
        /// </summary>
        private IContainer components;
        private Panel panelLeft;
        private Splitter splitter1;
        private PropertyGrid propertyGridMain;
        private ImageList imageListTree;
        private Panel panelBottom;
        private Button buttonSave;
        private Button buttonCancel;
        private ContextMenuStrip contextMenu;
        private ToolStripMenuItem newToolStripMenuItem;
        private ToolStripMenuItem deleteToolStripMenuItem;
        private ToolStripSeparator toolStripMenuItem1;
        private ToolStripMenuItem pasteSettingsToToolStripMenuItem;
        private ToolStripMenuItem refreshTreeToolStripMenuItem;
        private ToolStripMenuItem cutSettingsToolStripMenuItem;
        private ToolStripMenuItem copySettingsToToolStripMenuItem;
        private ToolStripSeparator toolStripMenuItem2;
        private ToolStripMenuItem getExtendedInformationToolStripMenuItem;
        private ToolStripMenuItem createDefaultValueForRecruitToolStripMenuItem;
        private ToolStripMenuItem createStandardValuesForTidterminalToolStripMenuItem;
        private ToolStripSeparator toolStripMenuItem3;
        private TreeView treeMain;

        /// <summary>
        /// Makes the owner reload its connection manager before any tree loading reads it.
        /// Subscribing to the owner's bin path list means that choosing another entry reloads the
        /// whole tree through the refresh handler; Dispose removes this handler again.
        /// </summary>
        public AliasManager(AliasUI owner)
        {
            InitializeComponent();
            _plugin = owner;
            _plugin.ReloadConnectionManager(true);

            AliasUI.Instance.m_toolStripDependentBinPathList.SelectedIndexChanged += refreshTreeToolStripMenuItem_Click;
        }

        /// <summary>
        /// Any exception while reading the owner's alias object or its manager comes back as null.
        /// Callers must cope with null; LoadConfiguredCustomers does so only through its own catch.
        /// </summary>
        public ICydemexServerConnectionManager ConnectionManager
        {
            get
            {
                try
                {
                    return OwnerPlugin.Alias.ConnectionManager;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Unlike ConnectionManager, this getter lets exceptions through, so LoadCrudData wraps its
        /// use in a try as well as a null check.
        /// </summary>
        public ICydemexServerConnectionCrudOperations Crud
        {
            get
            {
                return OwnerPlugin.Alias.CrudOperationsManager;
            }
        }

        /// <summary>
        /// Looks the root up by the key "customers", the Name given in InitializeComponent. A
        /// missing key yields null, which the ?? leaves uncached, so later calls look it up again.
        /// </summary>
        public TreeNode CustomersNode
        {
            get
            {
                return _customersNode ?? (_customersNode = treeMain.Nodes["customers"]);
            }
        }

        private TreeNode FavoritesNode
        {
            get
            {
                return _favoritesNode ?? (_favoritesNode = treeMain.Nodes["favorites"]);
            }
        }

        public TreeNode NetworkNode
        {
            get
            {
                return _networkNode ?? (_networkNode = treeMain.Nodes["network"]);
            }
        }

        public AliasUI OwnerPlugin
        {
            get
            {
                return _plugin;
            }
        }

        /// <summary>
        /// Labels the node with nodeObject.ToString() and uses one image for both the normal and
        /// the selected state. The Tag points to the object and, for an ISettingsNode, the object
        /// points back to the node through Node. Save, cut, copy and paste reach tree nodes through
        /// that back link. The node is added through the ThreadSafe helpers because
        /// LoadSqlDatabases calls this method from a worker thread.
        /// </summary>
        private static TreeNode CreateAndSetupNode(TreeNode parentNode, object nodeObject, string imageKey)
        {
            var newNode = new TreeNode(nodeObject.ToString());
            newNode.ImageKey = imageKey;
            newNode.SelectedImageKey = newNode.ImageKey;
            newNode.Tag = nodeObject;

            if (nodeObject is ISettingsNode)
            {
                ((ISettingsNode)nodeObject).Node = newNode;
            }

            if (parentNode != null)
            {
                ThreadSafe.TreeView.AddChild(parentNode, newNode);
            }
            else
            {
                ThreadSafe.TreeView.AddNode(newNode.TreeView, newNode);
            }
            return newNode;
        }

        /// <summary>
        /// Expands the first visible node and then walks its siblings through NextNode, skipping
        /// nodes named "network" or "bde". With the three designer roots, customers and favorites
        /// open one level and the network list stays collapsed. The Equals(top) test ends the walk
        /// if it ever comes back to the start node.
        /// </summary>
        private void ExpandAll()
        {
            var top = treeMain.TopNode;
            if (top != null)
            {
                top.Expand();
                for (var n = top.NextNode; n != null && !n.Equals(top); n = n.NextNode)
                {
                    if (n.Name != "network" && n.Name != "bde")
                    {
                        n.Expand();
                    }
                }
            }
        }

        /// <summary>
        /// Recursively resets every node text under favorites and customers from its Tag's
        /// ToString(), so renamed settings show their current names.
        /// </summary>
        private void LoadDatabaseInformation()
        {
            LoadDatabaseInformationInNode(FavoritesNode);
            LoadDatabaseInformationInNode(CustomersNode);
        }

        private void LoadDatabaseInformationInNode(TreeNode node)
        {
            node.Text = node.Tag.ToString();
            for (var child = node.FirstNode; child != null; child = child.NextNode)
            {
                LoadDatabaseInformationInNode(child);
            }
        }

        /// <summary>
        /// LoadCrudData must run before LoadConfiguredCustomers, because it clears the customers
        /// root and tags it with the management settings that new connections later read.
        /// BeginUpdate and EndUpdate keep the tree from repainting after each node is added.
        /// </summary>
        private void LoadManager()
        {
            treeMain.BeginUpdate();
            LoadCrudData();
            LoadConfiguredCustomers();
            LoadFavorites();
            LoadSqlServers();

            ExpandAll();

            treeMain.EndUpdate();
        }

        /// <summary>
        /// The host event is subscribed before the first load, so a server scan that finishes later
        /// still rebuilds the network branch.
        /// </summary>
        private void AliasManager_Load(object sender, EventArgs e)
        {
            _cutSettings = new ToolStripItemCollection(contextMenu, new ToolStripItem[] { });
            _newServerName = new InputBox();
            _newServerName.Text = @"Lägg till server";
            _newServerName.Description = @"Ange servernamn:";
            OwnerPlugin.Host.PluginEvent += host_PluginEvent;
            LoadManager();
        }

        /// <summary>
        /// Only a finished SQL server scan matters here; it rebuilds the network root from the
        /// owner's current server list.
        /// </summary>
        private void host_PluginEvent(object sender, PluginEventArgs e)
        {
            if (!(e is SqlServersScannedEvent))
            {
                return;
            }
            LoadSqlServers();
        }

        /// <summary>
        /// While Save is enabled, meaning there are unsaved edits, every expand is cancelled, so
        /// the user has to save or cancel before opening more branches.
        /// </summary>
        private void treeMain_BeforeExpand(object sender, TreeViewCancelEventArgs e)
        {
            e.Cancel = buttonSave.Enabled;
        }

        private void treeMain_AfterSelect(object sender, TreeViewEventArgs e)
        {
            // Network servers, and favorites created in this form, carry ExtendedSqlServer tags,
            // so selecting either one starts a database listing.
            if (e.Node.Tag is ExtendedSqlServer)
            {
                _sqlDatabasesNode = e.Node;
                // Each selection of a network server starts a new low-priority background thread
                // to list its databases. The thread is handed its own server node.
                _sqlDatabaseThread = new Thread(LoadSqlDatabases);
                _sqlDatabaseThread.IsBackground = true;
                _sqlDatabaseThread.Priority = ThreadPriority.Lowest;
                _sqlDatabaseThread.Start(_sqlDatabasesNode);
            }

            // The clone is taken right after the object reaches the grid and before any edit, so
            // it holds the values that PrepareCancel restores.
            if (e.Node.Tag is ISettingsNode)
            {
                var settingsNode = (ISettingsNode)e.Node.Tag;
                propertyGridMain.SelectedObject = settingsNode.SettingsObject;
                _previousSettingsNode = (ISettingsNode)settingsNode.Clone();
            }
        }

        /// <summary>
        /// Clears the network root before checking HasSqlServers. With no servers known, the branch
        /// ends up empty, and the designer's placeholder child is gone as well.
        /// </summary>
        private void LoadSqlServers()
        {
            ThreadSafe.TreeView.Clear(NetworkNode);
            if (OwnerPlugin.Alias.HasSqlServers == false)
            {
                return;
            }
            var sqlServers = OwnerPlugin.Alias.SqlServers;
            // Sort uses the SqlServer items' own ordering; each server is then wrapped in an
            // ExtendedSqlServer so the grid and the save code can treat it as a settings node.
            sqlServers.Sort();

            ThreadSafe.TreeView.BeginUpdate(treeMain);
            foreach (SqlServer server in sqlServers)
            {
                CreateAndSetupNode(NetworkNode, new ExtendedSqlServer(server), "database_server.png");
            }
            ThreadSafe.TreeView.EndUpdate(treeMain);
        }

        /// <summary>
        /// Rebuilds the favorites branch from the stored favorite list after clearing it, so
        /// repeated loads don't duplicate entries.
        /// </summary>
        private void LoadFavorites()
        {
            ThreadSafe.TreeView.Clear(FavoritesNode);
            var favorites = FavoriteServers.GetFavorites();
            favorites.Sort();
            foreach (var server in favorites)
            {
                CreateAndSetupNode(FavoritesNode, server, "database_server.png");
            }
        }

        /// <summary>
        /// Replaces the customers root's Tag with the management settings read from Crud. Save on
        /// the root then updates management settings, and FindAndReturnParentSettingTag can reach
        /// them from any customer or connection below.
        /// </summary>
        private void LoadCrudData()
        {
            try
            {
                // An exception while clearing is ignored, so loading still goes on.
                CustomersNode.Nodes.Clear();
            }
            catch
            {
            }
            //Skapa noden av typen ManagementSettings (Tidterminal och Cydemex Rekryt inställningar)
            try
            {
                // Crud can be null here; the root then keeps its previous Tag and text.
                if (Crud != null)
                {
                    var management = new ExtendedManagementSettings(Crud.ReadManagement());
                    management.Node = CustomersNode;
                    CustomersNode.Text = @"Kunder";
                    CustomersNode.Tag = management;
                }
            }
            catch (Exception ex)
            {
                _log.Error("Fel vid hämtning av inställningar.", ex);
            }
        }

        /// <summary>
        /// If ConnectionManager returned null, the enumerate call throws inside the try and the
        /// customers branch stays empty, with one logged error.
        /// </summary>
        private void LoadConfiguredCustomers()
        {
            try
            {
                // Any exception stops the loop and is logged, so the customers after a failing one
                // are not shown.
                var infos = ConnectionManager.EnumerateCustomerInfos();
                // Sorts the customer infos by their own comparison, so customers appear in that
                // order and not in the order the service returns them.
                Array.Sort(infos);
                foreach (var info in infos)
                {
                    // Each customer is read again from Crud by its Guid, so the tree shows Crud's
                    // settings and not the enumerated info object.
                    var es = new ExtendedCustomerSettings(Crud.ReadCustomer(info.Guid));
                    var node = CreateAndSetupNode(CustomersNode, es, "user.png");
                    LoadAliases(node);
                }
            }
            catch (Exception ex)
            {
                _log.Error("Fel vid hämtning av kunder.", ex);
            }
        }

        /// <summary>
        /// Clears the customer node, then adds one node per connection in sorted order. The
        /// customer's label gets a suffix at the first connection that has a HostHeader. Example:
        /// customer "A" with connections x (no header), y (header), z (header) reads "A (DNS
        /// styrning används)" once y is processed; z no longer matches the saved name, so the
        /// suffix isn't added twice.
        /// </summary>
        private void LoadAliases(TreeNode node)
        {
            var customer = ((ExtendedCustomerSettings)node.Tag).CustomerSettings;
            ThreadSafe.TreeView.Clear(node);

            var connections = customer.Connections;
            connections.Sort();

            var name = node.Text;
            foreach (var con in connections)
            {
                // Comparing with the saved name stops a second suffix; once the text has changed,
                // this test stays false for the rest of the loop.
                if (String.IsNullOrEmpty(con.HostHeader) == false && node.Text.Equals(name))
                {
                    node.Text = name + " (DNS styrning används)";
                }

                var settings = new ExtendedConnectionSettings(con);
                CreateAndSetupNode(node, settings, "database_edit.png");
            }
        }

        /// <summary>
        /// Runs on the low-priority thread started in AfterSelect and receives the server node as
        /// its argument. It reads the database list from the server's master database using the
        /// credentials stored on the server object. If the connection or query fails, it logs a
        /// warning and returns before touching the node, so earlier children stay.
        /// </summary>
        private void LoadSqlDatabases(object serverNode)
        {
            var sqlDatabasesNode = (TreeNode)serverNode;
            var server = (ExtendedSqlServer)sqlDatabasesNode.Tag;
            var table = new DataTable();
            try
            {
                // The using block closes the connection before the tree is updated, so the lock
                // below is held only while nodes are rebuilt.
                using (var conn = new DbCoreConnection(server.ServerName, "master", server.Username, server.Password, 1))
                {
                    conn.Fill("exec sp_databases", table);
                }
            }
            catch (Exception ex)
            {
                _log.Warn("Misslyckades att läsa databaser på server [" + server.ServerName + "]", ex);
                return;
            }

            // Two quick selections of the same server start two threads. Locking on the node makes
            // them rebuild its children one after the other, and clearing first keeps the list
            // from being doubled.
            lock (sqlDatabasesNode)
            {
                ThreadSafe.TreeView.Clear(sqlDatabasesNode);
                ThreadSafe.TreeView.BeginUpdate(treeMain);
                // An empty filter selects all rows; the sort string orders them by database_name
                // ascending, so database nodes appear alphabetically.
                foreach (DataRow row in table.Select(String.Empty, "database_name ASC"))
                {
                    CreateAndSetupNode(sqlDatabasesNode, new Database(row["database_name"].ToString()), "database.png");
                }
                ThreadSafe.TreeView.EndUpdate(treeMain);
            }
        }

        /// <summary>
        /// Puts the clone taken at selection back as the selected node's Tag, links it to the node
        /// and shows it in the grid. It relies on the selection still being the node the clone came
        /// from; BeforeSelect calls it before the selection moves. With no clone yet, it does
        /// nothing and Save stays enabled.
        /// </summary>
        private void PrepareCancel()
        {
            if (_previousSettingsNode != null)
            {
                treeMain.SelectedNode.Tag = _previousSettingsNode;
                _previousSettingsNode.Node = treeMain.SelectedNode;
                propertyGridMain.SelectedObject = _previousSettingsNode.SettingsObject;
                // A new clone keeps the restored settings for a later cancel.
                _previousSettingsNode = (ISettingsNode)_previousSettingsNode.Clone();
                ThreadSafe.ToggleEnabled(buttonSave, false);
                // A new item has no stored counterpart, so cancelling removes its node after the
                // restore instead of keeping it.
                if (_newItem)
                {
                    treeMain.SelectedNode.Remove();
                    _newItem = false;
                }
            }
        }

        /// <summary>
        /// e is null when called from the Save button and is the pending selection change when
        /// called from BeforeSelect. A failing Propagate method sets e.Cancel, so the selection
        /// stays on the unsaved node. The last step refreshes the label from the Tag, so a renamed
        /// item shows its new name.
        /// </summary>
        private void SaveEventHandling(TreeViewCancelEventArgs e)
        {
            // This check stands outside the else chain; a management Tag matches none of the later
            // types, so only one Propagate method runs for any node.
            if (treeMain.SelectedNode.Tag is ExtendedManagementSettings)
            {
                PropagateSaveManagementSettings(e);
            }

            if (treeMain.SelectedNode.Tag is ExtendedCustomerSettings)
            {
                PropagateSaveCustomerSettings(e);
            }
            else if (treeMain.SelectedNode.Tag is ExtendedSqlServer &&
                     (treeMain.SelectedNode.Parent == FavoritesNode))
            {
                PropagateSaveFavoriteServer(e);
            }
            else if (treeMain.SelectedNode.Tag is ExtendedConnectionSettings)
            {
                PropagateSaveConnectionSettings(e);
            }
            else if (treeMain.SelectedNode.Tag is ExtendedSqlServer &&
                     (treeMain.SelectedNode.Parent != FavoritesNode))
            {
                PropagateSaveBDE(e);
            }
            else if (treeMain.SelectedNode.Tag is Database)
            {
                PropagateSaveBDE(e);
            }
            // Runs even after a failed save, so the label always reflects the object in the Tag.
            treeMain.SelectedNode.Text = treeMain.SelectedNode.Tag.ToString();
        }

        /// <summary>
        /// Writes nothing to any store; it only clears the new-item flag and disables Save. Edits
        /// to network servers and databases therefore live only in the in-memory objects until the
        /// tree reloads.
        /// </summary>
        private void PropagateSaveBDE(TreeViewCancelEventArgs e)
        {
            try
            {
                //Hindra att det sker
                _newItem = false;

                //Aktivera möjlighet för användaren att börja redigera igen därefter
                ThreadSafe.ToggleEnabled(buttonSave, false);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    @"Fel vid sparning av objekt: " + Environment.NewLine + ex.Message, @"Fel vid sparning",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                _log.Error("Fel vid sparning av objekt.", ex);
                if (e != null)
                {
                    e.Cancel = true;
                }
            }
        }

        /// <summary>
        /// The connection node's parent must be a customer node, because its Guid is the owner
        /// passed to AddConnection. Add or Update is followed by Save, which commits the change. On
        /// any failure, Save stays enabled and _newItem keeps its value, so the user can try again
        /// or cancel.
        /// </summary>
        private void PropagateSaveConnectionSettings(TreeViewCancelEventArgs e)
        {
            try
            {
                // The cast fails for a node whose parent has no ExtendedCustomerSettings tag; the
                // general catch then reports it.
                var settings = ((ExtendedCustomerSettings)treeMain.SelectedNode.Parent.Tag).CustomerSettings;
                var modSettings = ((ConnectionSettings)propertyGridMain.SelectedObject);
                // Chooses the add or update path by whether the node was created in this session
                // and never stored.
                if (_newItem)
                {
                    Crud.AddConnection(modSettings, settings.Guid);
                }
                else
                {
                    Crud.UpdateConnection(modSettings);
                }
                Crud.Save();

                //Hindra att det sker
                _newItem = false;

                //Aktivera möjlighet för användaren att börja redigera igen därefter
                ThreadSafe.ToggleEnabled(buttonSave, false);
            }
            catch (RemotingException remEx)
            {
                MessageBox.Show(@"Remoting uppkopplingen har av någon anledning avbrutits, försöker återansluta.",
                                @"Fel vid sparning", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Asks the owner to rebuild both remote proxies, so that the next save attempt
                // goes through a new connection; the selection change is cancelled so the user
                // stays on the unsaved alias.
                this.OwnerPlugin.Alias.RefreshCrud();
                this.OwnerPlugin.Alias.RefreshConnectionManager();
                _log.Error("Återansluter remotingkopplingen.", remEx);
                if (e != null)
                {
                    e.Cancel = true;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    @"Fel vid sparning av alias: " + Environment.NewLine + ex.Message, @"Fel vid sparning",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                _log.Error("Fel vid sparning av alias.", ex);
                if (e != null)
                {
                    e.Cancel = true;
                }
            }
        }

        /// <summary>
        /// AddServer is called for both new and edited favorites; the grid object is the
        /// ExtendedSqlServer shown for the selected favorite node.
        /// </summary>
        private void PropagateSaveFavoriteServer(TreeViewCancelEventArgs e)
        {
            try
            {
                var server = (ExtendedSqlServer)propertyGridMain.SelectedObject;
                FavoriteServers.AddServer(server);

                //Hindra att det sker
                _newItem = false;

                //Aktivera möjlighet för användaren att börja redigera igen därefter
                ThreadSafe.ToggleEnabled(buttonSave, false);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    @"Fel vid sparning av favoritserver: " + Environment.NewLine + ex.Message, @"Fel vid sparning",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                _log.Error("Fel vid sparning av favoritserver.", ex);
                if (e != null)
                {
                    e.Cancel = true;
                }
            }
        }

        /// <summary>
        /// Update runs only for an item not flagged as new; Save is called in both cases.
        /// </summary>
        private void PropagateSaveManagementSettings(TreeViewCancelEventArgs e)
        {
            try
            {
                var management = ((ManagementSettings)propertyGridMain.SelectedObject);
                if (!_newItem)
                {
                    Crud.UpdateManagement(management);
                }
                Crud.Save();

                //Hindra att det sker
                _newItem = false;

                //Aktivera möjlighet för användaren att börja redigera igen därefter
                ThreadSafe.ToggleEnabled(buttonSave, false);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    @"Fel vid sparning av inställningar: " + Environment.NewLine + ex.Message, @"Fel vid sparning",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                _log.Error("Fel vid sparning av inställningar.", ex);
                if (e != null)
                {
                    e.Cancel = true;
                }
            }
        }

        /// <summary>
        /// The grid object is the CustomerSettings of the selected node, since AfterSelect put
        /// SettingsObject there. New customers are added, others updated, and then Save commits the
        /// change.
        /// </summary>
        private void PropagateSaveCustomerSettings(TreeViewCancelEventArgs e)
        {
            try
            {
                var settings = ((CustomerSettings)propertyGridMain.SelectedObject);
                if (_newItem)
                {
                    Crud.AddCustomer(settings);
                }
                else
                {
                    Crud.UpdateCustomer(settings);
                }
                Crud.Save();

                //Hindra att det sker
                _newItem = false;

                //Aktivera möjlighet för användaren att börja redigera igen därefter
                ThreadSafe.ToggleEnabled(buttonSave, false);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    @"Fel vid sparning av kund: " + Environment.NewLine + ex.Message, @"Fel vid sparning",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                _log.Error("Fel vid sparning av kund.", ex);
                if (e != null)
                {
                    e.Cancel = true;
                }
            }
        }

        /// <summary>
        /// Any grid edit enables Save and so marks the node as having unsaved changes. Turning on
        /// the property labelled "Kringgå IE-bugg." additionally asks for confirmation; with No as
        /// the default button, answering No turns the CircumventIEBug flag back off.
        /// </summary>
        private void propertyGridMain_PropertyValueChanged(object sender, PropertyValueChangedEventArgs e)
        {
            // The property is matched by its display label, so changing that label silently
            // disables the confirmation. The cast below assumes only ConnectionSettings shows that
            // label.
            if (e.ChangedItem.GridItemType == GridItemType.Property && e.ChangedItem.Label == @"Kringgå IE-bugg." &&
                ((bool)e.ChangedItem.Value))
            {
                var settings = ((ConnectionSettings)propertyGridMain.SelectedObject);
                var dr = MessageBox.Show(this, @"Är du säker på att du vill sänka säkerhetsnivån för objektlänkar som inte hanteras via objektlänksövervakning?",
                    @"Sänkt säkerhetsnivå", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                if (dr == DialogResult.No)
                {
                    settings.CircumventIEBug = false;
                }
            }
            //Aktivera möjlighet för användaren att börja redigera
            ThreadSafe.ToggleEnabled(buttonSave, true);
        }

        /// <summary>
        /// Passes null because no selection change is pending that could be cancelled.
        /// </summary>
        private void buttonSave_Click(object sender, EventArgs e)
        {
            SaveEventHandling(null);
        }

        /// <summary>
        /// Runs before the selection moves, so both save and cancel act on the node that is still
        /// selected. After either path the selection goes ahead, unless a failed save sets
        /// e.Cancel.
        /// </summary>
        private void treeMain_BeforeSelect(object sender, TreeViewCancelEventArgs e)
        {
            if (buttonSave.Enabled)
            {
                if (MessageBox.Show(@"Du har gjort ändringar som inte sparats, vill du spara dem nu?", @"Spara ändringar",
                                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    // A failed save cancels this selection change and leaves the unsaved node
                    // selected.
                    SaveEventHandling(e);
                }
                else
                {
                    // Discards the edits by restoring the clone; a new, never-stored item is
                    // removed from the tree.
                    PrepareCancel();
                }
            }
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            PrepareCancel();
        }

        /// <summary>
        /// Three cases, checked in order: on the customers root a new customer is made; on the
        /// favorites root a server name is asked for; on a customer node a connection is added
        /// under it. On any other node the item does nothing; contextMenu_Opened enables it only
        /// for these three.
        /// </summary>
        private void newToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (treeMain.SelectedNode == CustomersNode)
            {
                CreateCustomerHandling();
                return;
            }

            if (treeMain.SelectedNode == FavoritesNode)
            {
                CreateFavoriteServerHandling();
                return;
            }

            if (treeMain.SelectedNode.Tag is ExtendedCustomerSettings)
            {
                CreateConnectionHandling();
            }
        }

        /// <summary>
        /// Walks from current up through its parents, current included, and returns the first Tag
        /// of type T. Without a match it returns default(T), which is null for class types. Here it
        /// finds the management settings tagged on the customers root.
        /// </summary>
        private T FindAndReturnParentSettingTag<T>(TreeNode current) where T : ISettingsNode
        {
            var node = current;
            while (node != null)
            {
                if (node.Tag is T)
                {
                    return (T)node.Tag;
                }
                node = node.Parent;
            }
            return default(T);
        }

        /// <summary>
        /// Builds a new connection for the selected customer. Its captcha and password request
        /// settings come from the management web settings reached through the customers root, and
        /// its scheduler defaults come from the customer. It requires LoadCrudData to have tagged
        /// that root; otherwise management is null and the following line throws out of this
        /// handler.
        /// </summary>
        private void CreateConnectionHandling()
        {
            var customer = (ExtendedCustomerSettings)treeMain.SelectedNode.Tag;

            //Skapa nya inställningar med GUID som identifierar till vilken kund connectionen ska ligga till i
            var settings = Crud.CreateConnection(customer.CustomerSettings.Guid);

            var management = FindAndReturnParentSettingTag<ExtendedManagementSettings>(treeMain.SelectedNode);

            // The alias settings take their values from the object SerializeUtilities.Copy
            // returns, not from the management object itself.
            var clone = SerializeUtilities.Copy<CydemexPSWebbMainSettings>(management.ManagementSettings.CydemexPSWebbMainSettings);

            settings.CydemexPSWebbAliasSettings.AliasCaptchaSetting = clone.CaptchaSettings.Alias;
            settings.CydemexPSWebbAliasSettings.PasswordRequestSettings = clone.PasswordRequestSettings;

            // New connections start with the owning customer's scheduler flag and task settings.
            CreateDefaultSchedulerSetting(customer.CustomerSettings, settings);
            var es = new ExtendedConnectionSettings(settings);
            TreeNode node = CreateAndSetupNode(treeMain.SelectedNode, es, "database_edit.png");

            // Selecting the node runs BeforeSelect while Save is still off, so no save prompt
            // appears. AfterSelect puts the new settings in the grid and clones them. Only then
            // are the new-item flag and Save turned on; in the reverse order, this selection would
            // itself ask to save.
            treeMain.SelectedNode = node;

            _newItem = true;
            ThreadSafe.ToggleEnabled(buttonSave, true);
        }

        /// <summary>
        /// Accepts an ExtendedSqlServer from the paste dropdown or a string from the name prompt;
        /// any other argument creates nothing. The favorite is only added to the stored list when
        /// the user saves.
        /// </summary>
        private void CreateFavoriteServerHandling(object serverNameCandidate)
        {
            ExtendedSqlServer server = null;
            if (serverNameCandidate is ExtendedSqlServer)
            {
                var sqlServer = (ExtendedSqlServer)serverNameCandidate;
                // Only the server name and, when set, the version are taken from the source server
                // into the new favorite.
                server = new ExtendedSqlServer(sqlServer.ServerName);
                if (sqlServer.Version != null)
                {
                    server.Version = sqlServer.Version;
                }
            }
            else if (serverNameCandidate is string)
            {
                server = new ExtendedSqlServer((string)serverNameCandidate);
            }
            // Same order as in CreateConnectionHandling: select first, then set the new-item flag
            // and enable Save.
            if (server != null)
            {
                TreeNode node = CreateAndSetupNode(FavoritesNode, server, "database_server.png");

                treeMain.SelectedNode = node;

                _newItem = true;
                ThreadSafe.ToggleEnabled(buttonSave, true);
            }
        }

        /// <summary>
        /// Crud.CreateCustomer only prepares settings; the customer is stored by AddCustomer when
        /// the user saves, and cancel removes the node. Failures are logged, and the message box
        /// points the user to the log.
        /// </summary>
        private void CreateCustomerHandling()
        {
            try
            {
                //Skapa inställningar med nytt GUID
                var customerSettings = Crud.CreateCustomer();
                var es = new ExtendedCustomerSettings(customerSettings);
                TreeNode node = CreateAndSetupNode(CustomersNode, es, "user.png");

                treeMain.SelectedNode = node;

                _newItem = true;
                ThreadSafe.ToggleEnabled(buttonSave, true);
            }
            catch (Exception ex)
            {
                _log.Error("Fel vid skapande av kund.", ex);
                MessageBox.Show(@"Ett fel har inträffat. Kontrollera loggfönstret för att hitta orsaken till felet.",
                                @"Ett fel har inträffat när en ny kund skulle skapas.", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Only an OK result creates a favorite. The same dialog object is reused, so it can still
        /// hold the previous entry.
        /// </summary>
        private void CreateFavoriteServerHandling()
        {
            try
            {
                if (_newServerName.ShowDialog() == DialogResult.OK)
                {
                    CreateFavoriteServerHandling(_newServerName.Value);
                }
            }
            catch (Exception ex)
            {
                _log.Error("Fel vid tillägg av server i favoritlistan.", ex);
            }
        }

        /// <summary>
        /// Releases the name prompt created in the Load handler.
        /// </summary>
        private void AliasManager_FormClosed(object sender, FormClosedEventArgs e)
        {
            _newServerName.Dispose();
        }

        /// <summary>
        /// The confirmation comes before the unsaved-edits check, so with pending edits the user
        /// confirms and is then told to save or cancel first. Only customers, favorite servers and
        /// connections are deleted; other node types do nothing.
        /// </summary>
        private void deleteToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show(@"Är du säker på att du vill ta bort objektet """ + treeMain.SelectedNode.Text + @"""?",
                @"Ta bort objekt", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
            {
                return;
            }

            // Deleting while edits are pending is refused, because the grid object might not match
            // what is stored.
            if (buttonSave.Enabled)
            {
                MessageBox.Show(@"Var god spara eller avbryt innan du försöker ta bort ett objekt.", @"Spara eller avbryt",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (treeMain.SelectedNode.Tag is ExtendedCustomerSettings)
            {
                PropagateDeleteCustomer();
            }
            else if (treeMain.SelectedNode.Tag is SqlServer && (treeMain.SelectedNode.Parent == FavoritesNode))
            {
                // The Tag is tested against the base SqlServer type, but the handler casts the
                // grid object to ExtendedSqlServer.
                PropagateDeleteFavoriteServer();
            }
            else if (treeMain.SelectedNode.Tag is ExtendedConnectionSettings)
            {
                PropagateDeleteConnection();
            }
        }

        /// <summary>
        /// Reads the Guid from the grid object, which AfterSelect set from the selected node. Save
        /// commits the delete before the node is removed, so a failure leaves the tree unchanged.
        /// </summary>
        private void PropagateDeleteConnection()
        {
            try
            {
                var targetConnection = ((ConnectionSettings)propertyGridMain.SelectedObject);

                Crud.DeleteConnection(targetConnection.Guid);
                Crud.Save();

                // Only reached when both the delete and the Save calls succeeded.
                treeMain.SelectedNode.Remove();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    @"Fel vid borttagning av alias: " + Environment.NewLine + ex.Message, @"Fel vid borttagning",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                _log.Error("Fel vid borttagning av alias.", ex);
            }
        }

        /// <summary>
        /// Removes the grid's server from the favorite list and then from the tree; on failure,
        /// both the list and the tree keep it.
        /// </summary>
        private void PropagateDeleteFavoriteServer()
        {
            try
            {
                var targetServer = (ExtendedSqlServer)propertyGridMain.SelectedObject;

                FavoriteServers.RemoveServer(targetServer);

                treeMain.SelectedNode.Remove();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    @"Fel vid borttagning av favoritserver: " + Environment.NewLine + ex.Message, @"Fel vid borttagning",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                _log.Error("Fel vid borttagning av favoritserver.", ex);
            }
        }

        /// <summary>
        /// Deletes the selected customer in Crud by Guid and commits it; the node, with its
        /// connection children, is removed only after Save succeeds.
        /// </summary>
        private void PropagateDeleteCustomer()
        {
            try
            {
                var targetCustomer = ((CustomerSettings)propertyGridMain.SelectedObject);

                Crud.DeleteCustomer(targetCustomer.Guid);
                Crud.Save();

                treeMain.SelectedNode.Remove();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    @"Fel vid borttagning av kund: " + Environment.NewLine + ex.Message, @"Fel vid borttagning",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                _log.Error("Fel vid borttagning av kund.", ex);
            }
        }

        /// <summary>
        /// Asks the selected settings object to load its extra details; nodes without an
        /// ISettingsNode tag are ignored.
        /// </summary>
        private void getExtendedInformationToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (treeMain.SelectedNode.Tag is ISettingsNode)
            {
                var node = (ISettingsNode)treeMain.SelectedNode.Tag;
                node.LoadExtendedInfo();
            }
        }

        /// <summary>
        /// Reloads every branch; it also runs when the owner's bin path list changes selection.
        /// </summary>
        private void refreshTreeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            LoadManager();
        }

        /// <summary>
        /// Recomputes item states and rebuilds the three target dropdowns on every open. With
        /// nothing selected, only refresh stays enabled. Example: a database under a network server
        /// enables paste with one entry per customer node; a server node enables paste with a
        /// single "Favoritservrar" entry carrying that server; a connection node enables cut and
        /// copy with one entry per customer.
        /// </summary>
        private void contextMenu_Opened(object sender, EventArgs e)
        {
            var activeNode = treeMain.SelectedNode;

            if (activeNode == null)
            {
                // With nothing selected only the tree refresh applies.
                foreach (ToolStripItem item in contextMenu.Items)
                {
                    item.Enabled = (item == refreshTreeToolStripMenuItem);
                }
                return;
            }

            //Gemensamma definitioner
            var objectWithSettings = activeNode.Tag;
            var activeObjectHasSettings = (objectWithSettings is ISettingsNode);
            var isConnectionSettings = (objectWithSettings is ExtendedConnectionSettings);
            var isCustomerSettings = (objectWithSettings is ExtendedCustomerSettings);
            var isServerSettings = (objectWithSettings is ExtendedSqlServer);
            var isDatabaseSettings = (objectWithSettings is Database);
            var isCustomers = (treeMain.SelectedNode == CustomersNode);
            var isServers = (treeMain.SelectedNode == FavoritesNode);
            var isFavoriteServer = ((isServerSettings) && (treeMain.SelectedNode.Parent == FavoritesNode));

            // New is offered on the customers root, on the favorites root and on customer nodes,
            // matching the three cases in newToolStripMenuItem_Click.
            newToolStripMenuItem.Enabled = ((isCustomers) || (isServers) ? true : isCustomerSettings);
            // Delete is offered for connections, customers and servers directly under favorites,
            // matching the cases deleteToolStripMenuItem_Click handles.
            deleteToolStripMenuItem.Enabled = ((isConnectionSettings) || (isCustomerSettings) ? true : isFavoriteServer);

            //För Kunder och Favoritservrar
            getExtendedInformationToolStripMenuItem.Enabled = activeObjectHasSettings;

            //För anslutningsnoder
            pasteSettingsToToolStripMenuItem.Enabled = isDatabaseSettings ? true : isServerSettings;
            // Cut, copy and both default value items need a connection node, since their handlers
            // cast SettingsObject to ConnectionSettings or move ExtendedConnectionSettings.
            cutSettingsToolStripMenuItem.Enabled = isConnectionSettings;
            copySettingsToToolStripMenuItem.Enabled = isConnectionSettings;
            createDefaultValueForRecruitToolStripMenuItem.Enabled = isConnectionSettings;
            createStandardValuesForTidterminalToolStripMenuItem.Enabled = isConnectionSettings;

            //Skapa snabblänkar i kontextmeyn för kopiering och flyttning av aliasinställningar
            pasteSettingsToToolStripMenuItem.DropDownItems.Clear();
            // Clearing drops the previous entries together with the handlers attached to them, so
            // repeated opens don't stack handlers.
            cutSettingsToolStripMenuItem.DropDownItems.Clear();
            copySettingsToToolStripMenuItem.DropDownItems.Clear();

            // For any server node the only paste target is the favorites list; the item Tag is the
            // server object, which becomes the new favorite.
            if (isServerSettings)
            {
                var item = pasteSettingsToToolStripMenuItem.DropDownItems.Add(@"Favoritservrar");
                item.Click += pasteToFavoriteServerToolStripMenuItem_Click;
                item.Tag = activeNode.Tag;
            }
            else
            {
                // Each entry's Tag is the customer node's Tag. The click handlers act only when
                // that Tag is an ExtendedCustomerSettings, so the designer's sample nodes, if
                // still present, do nothing.
                foreach (TreeNode node in CustomersNode.Nodes)
                {
                    if (pasteSettingsToToolStripMenuItem.Enabled)
                    {
                        var item = pasteSettingsToToolStripMenuItem.DropDownItems.Add(node.Text);
                        item.Click += pasteToolStripMenuItem_Click;
                        item.Tag = node.Tag;
                    }

                    if (cutSettingsToolStripMenuItem.Enabled)
                    {
                        var item = cutSettingsToolStripMenuItem.DropDownItems.Add(node.Text);
                        item.Click += cutToolStripMenuItem_Click;
                        item.Tag = node.Tag;
                    }

                    if (copySettingsToToolStripMenuItem.Enabled)
                    {
                        var item = copySettingsToToolStripMenuItem.DropDownItems.Add(node.Text);
                        item.Click += copyToolStripMenuItem_Click;
                        item.Tag = node.Tag;
                    }
                }
            }
        }

        /// <summary>
        /// Moves the selected connection to the customer in the clicked entry's Tag. Nothing
        /// happens unless the target is a customer and the selected node is a connection.
        /// </summary>
        private void cutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var item = (ToolStripItem)sender;

            if (item.Tag is ExtendedCustomerSettings)
            {
                //Vi måste se till att vi bara flyttar objekt av typen ExtendedCustomerSettings och inte ex ExtendedManagementSettings eller ExtendedSqlServer objekt

                if (treeMain.SelectedNode.Tag is ExtendedConnectionSettings)
                {
                    var targetCustomer = ((ExtendedCustomerSettings)item.Tag);
                    var extendedSetting = (ExtendedConnectionSettings)treeMain.SelectedNode.Tag;

                    // Deleting and re-adding the same settings under the target Guid moves the
                    // alias in the store; Save commits both steps.
                    Crud.DeleteConnection(extendedSetting.ConnectionSettings.Guid);
                    Crud.AddConnection(extendedSetting.ConnectionSettings, targetCustomer.CustomerSettings.Guid);
                    Crud.Save();
                    // The existing node and its Tag are moved under the target's node, so no new
                    // node or settings object is created.
                    extendedSetting.Node.Remove();
                    targetCustomer.Node.Nodes.Add(extendedSetting.Node);
                    _log.Info("Flyttade alias: " + extendedSetting.ConnectionSettings.Name + " till kund " +
                              targetCustomer.CustomerSettings.CustomerName);
                }
            }
        }

        /// <summary>
        /// Copies the selected connection to the customer in the clicked entry's Tag. The copy gets
        /// a new connection Guid and new user Guids, so it doesn't collide with the source in the
        /// store. Name and database get a " (Kopia)" suffix: a connection named "S.D" for database
        /// "D" becomes "S.D (Kopia)" for database "D (Kopia)".
        /// </summary>
        private void copyToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var item = (ToolStripItem)sender;

            if (item.Tag is ExtendedCustomerSettings)
            {
                //Vi måste se till att vi bara kopierar objekt av typen ExtendedCustomerSettings och inte ex ExtendedManagementSettings eller ExtendedSqlServer objekt

                if (treeMain.SelectedNode.Tag is ExtendedConnectionSettings)
                {
                    var targetCustomer = ((ExtendedCustomerSettings)item.Tag);
                    var extendedSetting = (ExtendedConnectionSettings)treeMain.SelectedNode.Tag;
                    // The copy is made from the ConnectionSettings Clone result, so the changes
                    // below are made to that result.
                    var clone = new ExtendedConnectionSettings(extendedSetting.ConnectionSettings.Clone());
                    // A fresh Guid gives the copy its own identity in the store; every cloned user
                    // gets one too in the loop below.
                    clone.ConnectionSettings.Guid = Guid.NewGuid();
                    clone.ConnectionSettings.Name = clone.ConnectionSettings.Name + " (Kopia)";
                    clone.ConnectionSettings.Database = clone.ConnectionSettings.Database + " (Kopia)";
                    foreach (UserSettings user in clone.ConnectionSettings.Users)
                    {
                        user.Guid = Guid.NewGuid();
                    }
                    Crud.AddConnection(clone.ConnectionSettings, targetCustomer.CustomerSettings.Guid);
                    Crud.Save();
                    CreateAndSetupNode(targetCustomer.Node, clone, "database_edit.png");
                    _log.Info("Kopierade alias: " + extendedSetting.ConnectionSettings.Name + " till kund " +
                              targetCustomer.CustomerSettings.CustomerName);
                }
            }
        }

        /// <summary>
        /// Creates a connection for the target customer from the alias's server, database and
        /// credentials, with the name "server.database", so "srv" and "db" give "srv.db". When both
        /// server and database are empty, only a message is shown and nothing is added or marked.
        /// Otherwise the connection is stored, the alias is marked converted and relabelled, and a
        /// node is added under the customer.
        /// </summary>
        private void ConvertBDEAlias(ExtendedCustomerSettings targetCustomer, BDEAlias alias)
        {
            var settings = Crud.CreateConnection(targetCustomer.CustomerSettings.Guid);
            settings.Server = alias.Server;
            settings.Database = alias.Databasename;
            settings.Authentication.User = alias.Username;
            settings.Authentication.Password = alias.Password;
            // Builds the display name before the empty check, so a failed conversion still returns
            // without storing anything.
            settings.Name = settings.Server + "." + settings.Database;
            if (settings.Server == String.Empty && settings.Database == String.Empty)
            {
                MessageBox.Show(
                    @"Aliaset kunde ej konverteras!, detta kan bero på att svenska tecken som ÅÄÖ förekommer i namnsättningen, aliaset kan då först konverteras efter att namnsättningen ändrats  via verktyget BDE Administration (Borland Databas Engine Administration) under kontrollpanelen.Utöver detta måste namnet på aliaset sökas upp i windows systemregister under [HKEY_LOCAL_MACHINE\SOFTWARE\Cydemex Lön AB\Cydemex PS\Aliases\00-99] AliasName=ALIAS_ÅÄÖ och även här ändras, i överrensstämmelse mot vad som satts i upp i BDE'n",
                    @"Konvertering gamla BDE alias");
                return;
            }
            Crud.AddConnection(settings, targetCustomer.CustomerSettings.Guid);
            Crud.Save();
            // Marks the alias only after Crud.Save, so an exception during saving leaves it
            // unconverted.
            alias.MarkAsConverted();
            alias.RefreshNodeText();
            var es = new ExtendedConnectionSettings(settings);
            CreateAndSetupNode(targetCustomer.Node, es, "database_edit.png");
        }

        /// <summary>
        /// The entry's Tag is the server that contextMenu_Opened stored, so the new favorite takes
        /// its name and version.
        /// </summary>
        private void pasteToFavoriteServerToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var item = (ToolStripItem)sender;
            CreateFavoriteServerHandling(item.Tag);
        }

        /// <summary>
        /// Creates and stores a connection for the selected database under the customer in the
        /// clicked entry's Tag, without the user pressing Save. It runs only when the target is a
        /// customer and the selection is a database node.
        /// </summary>
        private void pasteToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var item = (ToolStripItem)sender;

            if (item.Tag is ExtendedCustomerSettings && treeMain.SelectedNode.Tag is Database)
            {
                try
                {
                    var db = (Database)treeMain.SelectedNode.Tag;
                    // Expects the database node's parent to be a server node; the server name for
                    // the new connection comes from there.
                    var server = (ExtendedSqlServer)db.Node.Parent.Tag;

                    var targetCustomer = ((ExtendedCustomerSettings)item.Tag);
                    var settings = Crud.CreateConnection(targetCustomer.CustomerSettings.Guid);
                    settings.Server = server.ServerName;
                    settings.Database = db.DatabaseName;
                    settings.Authentication.User = db.Username;
                    settings.Authentication.Password = db.Password;
                    settings.Name = settings.Server + "." + settings.Database;
                    CreateDefaultSchedulerSetting(targetCustomer.CustomerSettings, settings);

                    var es = new ExtendedConnectionSettings(settings);
                    TreeNode node = CreateAndSetupNode(targetCustomer.Node, es, "database_edit.png");

                    // Expanding and selecting make the new node visible, and AfterSelect shows it
                    // in the grid.
                    node.Parent.Expand();
                    node.TreeView.SelectedNode = node;

                    // The flags mark the node as new and unsaved while it is being stored. If Add
                    // or Save throws, they stay set, so a later cancel removes the node.
                    ThreadSafe.ToggleEnabled(buttonSave, true);
                    _newItem = true;

                    // On success the connection is added and committed at once, and both flags are
                    // cleared again.
                    Crud.AddConnection(settings, targetCustomer.CustomerSettings.Guid);
                    Crud.Save();

                    ThreadSafe.ToggleEnabled(buttonSave, false);
                    _newItem = false;
                    _log.Info("Skapade alias: " + settings.Name + " under kund " + targetCustomer.CustomerSettings.CustomerName);
                }
                catch (Exception ex)
                {
                    _log.Error("Fel vid sparning av alias.", ex);
                    MessageBox.Show(
                        @"Fel vid sparning av alias: " + Environment.NewLine + ex.Message, @"Fel vid sparning",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Copies the customer's RunScheduler flag and SchedulerTaskSettings onto the connection's
        /// scheduler settings.
        /// </summary>
        private void CreateDefaultSchedulerSetting(CustomerSettings setting, ConnectionSettings target)
        {
            target.SchedulerSettings.RunScheduler = setting.SchedulerSettings.RunScheduler;
            target.SchedulerSettings.SchedulerTaskSettings = setting.SchedulerSettings.SchedulerTaskSettings;
        }

        /// <summary>
        /// Fills the selected connection's recruit settings with defaults and enables Save. Nothing
        /// is stored until the user saves, and cancel restores the clone from selection time. A
        /// null selection or a Tag that isn't an ISettingsNode is ignored; the cast expects a
        /// connection node, which is the only kind for which the menu enables this item.
        /// </summary>
        private void createDefaultValuesForCydemexRekryt_Click(object sender, EventArgs e)
        {
            if (treeMain.SelectedNode == null)
            {
                return;
            }
            if (treeMain.SelectedNode.Tag is ISettingsNode == false)
            {
                return;
            }

            var node = (ISettingsNode)treeMain.SelectedNode.Tag;

            var targetConnection = ((ConnectionSettings)node.SettingsObject);
            SetSettingsForRecruit(targetConnection.RecruitSettings);
            // Assigning the object to the grid again makes it show the values just set.
            propertyGridMain.SelectedObject = targetConnection;
            buttonSave.Enabled = true;
            return;
        }

        private void createDefaultValuesForTidterminal_Click(object sender, EventArgs e)
        {
            if (treeMain.SelectedNode == null)
            {
                return;
            }
            if (treeMain.SelectedNode.Tag is ISettingsNode == false)
            {
                return;
            }

            var node = (ISettingsNode)treeMain.SelectedNode.Tag;

            var targetConnection = ((ConnectionSettings)node.SettingsObject);
            SetSettingsForTidterminal(targetConnection.TidterminalSettings);
            propertyGridMain.SelectedObject = targetConnection;
            buttonSave.Enabled = true;
        }

        /// <summary>
        /// Sets the login user to "extern" and a generated six-character password on the given
        /// settings object.
        /// </summary>
        private static void SetSettingsForTidterminal(TidterminalSettings tid)
        {
            //Sätt autentiseringsanvändare och generera ett lösenord
            tid.Authentication.User = "extern";
            tid.Authentication.Password = Cydemex.CydemexPS.Server.Common.uCommonFunctions.GeneratePassword(6);
        }

        /// <summary>
        /// Same login defaults as SetSettingsForTidterminal, plus mail settings: a limit of five
        /// messages a day, sender addresses, subjects and an account information text.
        /// </summary>
        private static void SetSettingsForRecruit(RecruitSettings recruit)
        {
            //Sätt autentiseringsanvändare och generera ett lösenord
            recruit.Authentication.User = "extern";
            recruit.Authentication.Password = Cydemex.CydemexPS.Server.Common.uCommonFunctions.GeneratePassword(6);

            //Aktivera mailutskick automatiskt
            recruit.SmtpMaximumDailyAmountOfMail = 5; //Max 5 mail/dag
            recruit.SmtpAccountInformationBody = "Om det inte går att logga in trots att du använt rätt uppgifter, kontakta oss på [mailto].";
            recruit.SmtpAccountInformationFrom = "support@foretaget.example";
            recruit.SmtpAccountInformationSubject = "Uppgifter inloggning";
            recruit.SmtpThanxForYourApplicationFrom = "noreply@foretaget.example";
            recruit.SmtpThanxForYourApplicationSubject = "Bekräftelse av ansökan";
        }

        /// <summary>
        /// A right click selects the node under the cursor, so the context menu acts on it.
        /// Clicking empty space sets the selection to null, which contextMenu_Opened handles. The
        /// selection change can bring up the unsaved-edits prompt.
        /// </summary>
        private void treeMain_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                var node = treeMain.GetNodeAt(e.X, e.Y);
                treeMain.SelectedNode = node;
            }
        }

        /// <summary>
        /// Releases the designer components and removes the owner event handlers added in the
        /// constructor and the Load handler, so the owner stops calling into this form once it is
        /// disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            if (disposing)
            {
                OwnerPlugin.m_toolStripDependentBinPathList.SelectedIndexChanged -= refreshTreeToolStripMenuItem_Click;
                OwnerPlugin.Host.PluginEvent -= host_PluginEvent;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: tree on the left, property grid filling the rest, and Save and Cancel
        /// at the bottom. Of the sample tree, only the Names of the three roots, "customers",
        /// "favorites" and "network", are used by the code as lookup keys. Their sample children
        /// are cleared when the tree loads. Save starts disabled, which means "no unsaved edits".
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            var treeNode1 = new TreeNode("Alias1");
            var treeNode2 = new TreeNode("Alias2");
            var treeNode3 = new TreeNode("Kund1", new[] { treeNode1, treeNode2 });
            var treeNode4 = new TreeNode("Alias1");
            var treeNode5 = new TreeNode("Kund2", new[] { treeNode4 });
            var treeNode6 = new TreeNode("Alias1");
            var treeNode7 = new TreeNode("Alias2");
            var treeNode8 = new TreeNode("Alias3");
            var treeNode9 = new TreeNode("Kund3", new[] { treeNode6, treeNode7, treeNode8 });
            var treeNode10 = new TreeNode("Kunder", new[] { treeNode3, treeNode5, treeNode9 });
            var treeNode11 = new TreeNode("jaldator");
            var treeNode12 = new TreeNode("Sparadserver1", new[] { treeNode11 });
            var treeNode13 = new TreeNode("Sparadserver2");
            var treeNode14 = new TreeNode("Favoritservrar", new[] { treeNode12, treeNode13 });
            var treeNode15 = new TreeNode("Söker...");
            var treeNode16 = new TreeNode("SQL Servrar på nätverket", new[] { treeNode15 });
            var resources = new ComponentResourceManager(typeof(AliasManager));
            panelLeft = new Panel();
            treeMain = new TreeView();
            contextMenu = new ContextMenuStrip(components);
            newToolStripMenuItem = new ToolStripMenuItem();
            deleteToolStripMenuItem = new ToolStripMenuItem();
            getExtendedInformationToolStripMenuItem = new ToolStripMenuItem();
            toolStripMenuItem1 = new ToolStripSeparator();
            pasteSettingsToToolStripMenuItem = new ToolStripMenuItem();
            cutSettingsToolStripMenuItem = new ToolStripMenuItem();
            copySettingsToToolStripMenuItem = new ToolStripMenuItem();
            toolStripMenuItem2 = new ToolStripSeparator();
            createDefaultValueForRecruitToolStripMenuItem = new ToolStripMenuItem();
            createStandardValuesForTidterminalToolStripMenuItem = new ToolStripMenuItem();
            toolStripMenuItem3 = new ToolStripSeparator();
            refreshTreeToolStripMenuItem = new ToolStripMenuItem();
            imageListTree = new ImageList(components);
            splitter1 = new Splitter();
            propertyGridMain = new PropertyGrid();
            panelBottom = new Panel();
            buttonSave = new Button();
            buttonCancel = new Button();
            panelLeft.SuspendLayout();
            contextMenu.SuspendLayout();
            panelBottom.SuspendLayout();
            SuspendLayout();
            // 
            // panelLeft
            // 
            panelLeft.Controls.Add(treeMain);
            panelLeft.Dock = DockStyle.Left;
            panelLeft.Location = new Point(0, 0);
            panelLeft.Name = "panelLeft";
            panelLeft.Size = new Size(294, 358);
            panelLeft.TabIndex = 1;
            // 
            // treeMain
            // 
            treeMain.ContextMenuStrip = contextMenu;
            treeMain.Dock = DockStyle.Fill;
            treeMain.FullRowSelect = true;
            treeMain.HideSelection = false;
            treeMain.ImageIndex = 0;
            treeMain.ImageList = imageListTree;
            treeMain.Location = new Point(0, 0);
            treeMain.Name = "treeMain";
            treeNode1.ImageKey = "database_edit.png";
            treeNode1.Name = "Node13";
            treeNode1.SelectedImageKey = "database_edit.png";
            treeNode1.Text = "Alias1";
            treeNode2.ImageKey = "database_edit.png";
            treeNode2.Name = "Node14";
            treeNode2.SelectedImageKey = "database_edit.png";
            treeNode2.Text = "Alias2";
            treeNode3.ImageKey = "user.png";
            treeNode3.Name = "Node10";
            treeNode3.SelectedImageKey = "user.png";
            treeNode3.Text = "Kund1";
            treeNode4.ImageKey = "database_edit.png";
            treeNode4.Name = "Node15";
            treeNode4.SelectedImageKey = "database_edit.png";
            treeNode4.Text = "Alias1";
            treeNode5.ImageKey = "user.png";
            treeNode5.Name = "Node11";
            treeNode5.SelectedImageKey = "user.png";
            treeNode5.Text = "Kund2";
            treeNode6.ImageKey = "database_edit.png";
            treeNode6.Name = "Node16";
            treeNode6.SelectedImageKey = "database_edit.png";
            treeNode6.Text = "Alias1";
            treeNode7.ImageKey = "database_edit.png";
            treeNode7.Name = "Node17";
            treeNode7.SelectedImageKey = "database_edit.png";
            treeNode7.Text = "Alias2";
            treeNode8.ImageKey = "database_edit.png";
            treeNode8.Name = "Node18";
            treeNode8.SelectedImageKey = "database_edit.png";
            treeNode8.Text = "Alias3";
            treeNode9.ImageKey = "user.png";
            treeNode9.Name = "Node12";
            treeNode9.SelectedImageKey = "user.png";
            treeNode9.Text = "Kund3";
            treeNode10.ImageKey = "group.png";
            treeNode10.Name = "customers";
            treeNode10.SelectedImageKey = "group.png";
            treeNode10.Text = "Kunder";
            treeNode11.ImageKey = "database.png";
            treeNode11.Name = "Node21";
            treeNode11.SelectedImageKey = "database.png";
            treeNode11.Text = "jaldator";
            treeNode12.ImageKey = "server_database.png";
            treeNode12.Name = "Node4";
            treeNode12.SelectedImageKey = "server_database.png";
            treeNode12.Text = "Sparadserver1";
            treeNode13.ImageKey = "server_database.png";
            treeNode13.Name = "Node5";
            treeNode13.SelectedImageKey = "server_database.png";
            treeNode13.Text = "Sparadserver2";
            treeNode14.ImageKey = "book.png";
            treeNode14.Name = "favorites";
            treeNode14.SelectedImageKey = "book.png";
            treeNode14.Text = "Favoritservrar";
            treeNode15.ImageKey = "FindHS.png";
            treeNode15.Name = "Node22";
            treeNode15.SelectedImageKey = "FindHS.png";
            treeNode15.Text = "Söker...";
            treeNode16.ImageKey = "chart_organisation.png";
            treeNode16.Name = "network";
            treeNode16.SelectedImageKey = "chart_organisation.png";
            treeNode16.Text = "SQL Servrar på nätverket";
            treeMain.Nodes.AddRange(new[] { treeNode10, treeNode14, treeNode16 });
            treeMain.SelectedImageIndex = 0;
            treeMain.ShowNodeToolTips = true;
            treeMain.Size = new Size(294, 358);
            treeMain.TabIndex = 5;
            treeMain.BeforeExpand += treeMain_BeforeExpand;
            treeMain.BeforeSelect += treeMain_BeforeSelect;
            treeMain.AfterSelect += treeMain_AfterSelect;
            treeMain.MouseDown += treeMain_MouseDown;
            // 
            // contextMenu
            // 
            contextMenu.Items.AddRange(new ToolStripItem[]
                {
                    newToolStripMenuItem,
                    deleteToolStripMenuItem,
                    getExtendedInformationToolStripMenuItem,
                    toolStripMenuItem1,
                    pasteSettingsToToolStripMenuItem,
                    cutSettingsToolStripMenuItem,
                    copySettingsToToolStripMenuItem,
                    toolStripMenuItem2,
                    createDefaultValueForRecruitToolStripMenuItem,
                    createStandardValuesForTidterminalToolStripMenuItem,
                    toolStripMenuItem3,
                    refreshTreeToolStripMenuItem
                });
            contextMenu.Name = "contextMenu";
            contextMenu.Size = new Size(266, 242);
            contextMenu.Opened += contextMenu_Opened;
            // 
            // newToolStripMenuItem
            // 
            newToolStripMenuItem.Name = "skapaNyToolStripMenuItem";
            newToolStripMenuItem.Size = new Size(265, 22);
            newToolStripMenuItem.Text = "Skapa ny";
            newToolStripMenuItem.Click += newToolStripMenuItem_Click;
            // 
            // deleteToolStripMenuItem
            // 
            deleteToolStripMenuItem.Name = "taBortToolStripMenuItem";
            deleteToolStripMenuItem.Size = new Size(265, 22);
            deleteToolStripMenuItem.Text = "Ta bort";
            deleteToolStripMenuItem.Click += deleteToolStripMenuItem_Click;
            // 
            // getExtendedInformationToolStripMenuItem
            // 
            getExtendedInformationToolStripMenuItem.Name = "hamtaUtokadInformationToolStripMenuItem";
            getExtendedInformationToolStripMenuItem.Size = new Size(265, 22);
            getExtendedInformationToolStripMenuItem.Text = "Hämta utökad information";
            getExtendedInformationToolStripMenuItem.Click += getExtendedInformationToolStripMenuItem_Click;
            // 
            // toolStripMenuItem1
            // 
            toolStripMenuItem1.Name = "toolStripMenuItem1";
            toolStripMenuItem1.Size = new Size(262, 6);
            // 
            // pasteSettingsToToolStripMenuItem
            // 
            pasteSettingsToToolStripMenuItem.Name = "snabbskapaTillToolStripMenuItem";
            pasteSettingsToToolStripMenuItem.Size = new Size(265, 22);
            pasteSettingsToToolStripMenuItem.Text = "Snabbskapa till...";
            // 
            // cutSettingsToolStripMenuItem
            // 
            cutSettingsToolStripMenuItem.Name = "flyttaTillToolStripMenuItem";
            cutSettingsToolStripMenuItem.Size = new Size(265, 22);
            cutSettingsToolStripMenuItem.Text = "Flytta till...";
            // 
            // copySettingsToToolStripMenuItem
            // 
            copySettingsToToolStripMenuItem.Name = "kopieraTillToolStripMenuItem";
            copySettingsToToolStripMenuItem.Size = new Size(265, 22);
            copySettingsToToolStripMenuItem.Text = "Kopiera till...";
            // 
            // toolStripMenuItem2
            // 
            toolStripMenuItem2.Name = "toolStripMenuItem2";
            toolStripMenuItem2.Size = new Size(262, 6);
            // 
            // createDefaultValueForRecruitToolStripMenuItem
            // 
            createDefaultValueForRecruitToolStripMenuItem.Name = "skapaStandardRekryt";
            createDefaultValueForRecruitToolStripMenuItem.Size = new Size(265, 22);
            createDefaultValueForRecruitToolStripMenuItem.Text = "Skapa standardvärde för CydemexRekryt";
            createDefaultValueForRecruitToolStripMenuItem.Click += createDefaultValuesForCydemexRekryt_Click;
            // 
            // createStandardValuesForTidterminalToolStripMenuItem
            // 
            createStandardValuesForTidterminalToolStripMenuItem.Name = "skapaStandardTidterm";
            createStandardValuesForTidterminalToolStripMenuItem.Size = new Size(265, 22);
            createStandardValuesForTidterminalToolStripMenuItem.Text = "Skapa standardvärde för Tidterminal";
            createStandardValuesForTidterminalToolStripMenuItem.Click += createDefaultValuesForTidterminal_Click;
            // 
            // toolStripMenuItem3
            // 
            toolStripMenuItem3.Name = "toolStripMenuItem3";
            toolStripMenuItem3.Size = new Size(262, 6);
            // 
            // refreshTreeToolStripMenuItem
            // 
            refreshTreeToolStripMenuItem.Name = "updateraToolStripMenuItem";
            refreshTreeToolStripMenuItem.Size = new Size(265, 22);
            refreshTreeToolStripMenuItem.Text = "Uppdatera träd";
            refreshTreeToolStripMenuItem.Click += refreshTreeToolStripMenuItem_Click;
            // 
            // imageListTree
            // 
            imageListTree.ImageStream = (ImageListStreamer)resources.GetObject("imageListTree.ImageStream");
            imageListTree.TransparentColor = Color.Transparent;
            imageListTree.Images.SetKeyName(0, "server.png");
            imageListTree.Images.SetKeyName(1, "server_database.png");
            imageListTree.Images.SetKeyName(2, "chart_organisation_add.png");
            imageListTree.Images.SetKeyName(3, "user.png");
            imageListTree.Images.SetKeyName(4, "book.png");
            imageListTree.Images.SetKeyName(5, "database_error.png");
            imageListTree.Images.SetKeyName(6, "chart_organisation.png");
            imageListTree.Images.SetKeyName(7, "database.png");
            imageListTree.Images.SetKeyName(8, "database_connect.png");
            imageListTree.Images.SetKeyName(9, "database_delete.png");
            imageListTree.Images.SetKeyName(10, "database_edit.png");
            imageListTree.Images.SetKeyName(11, "group.png");
            imageListTree.Images.SetKeyName(12, "FindHS.png");
            // 
            // splitter1
            // 
            splitter1.Location = new Point(294, 0);
            splitter1.Name = "splitter1";
            splitter1.Size = new Size(10, 358);
            splitter1.TabIndex = 2;
            splitter1.TabStop = false;
            // 
            // propertyGridMain
            // 
            propertyGridMain.Dock = DockStyle.Fill;
            propertyGridMain.Location = new Point(304, 0);
            propertyGridMain.Name = "propertyGridMain";
            propertyGridMain.Size = new Size(397, 325);
            propertyGridMain.TabIndex = 3;
            propertyGridMain.PropertyValueChanged += propertyGridMain_PropertyValueChanged;
            // 
            // panelBottom
            // 
            panelBottom.Controls.Add(buttonSave);
            panelBottom.Controls.Add(buttonCancel);
            panelBottom.Dock = DockStyle.Bottom;
            panelBottom.Location = new Point(304, 325);
            panelBottom.Name = "panelBottom";
            panelBottom.Size = new Size(397, 33);
            panelBottom.TabIndex = 4;
            // 
            // buttonSave
            // 
            buttonSave.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            buttonSave.DialogResult = DialogResult.OK;
            buttonSave.Enabled = false;
            buttonSave.Location = new Point(238, 3);
            buttonSave.Name = "buttonSave";
            buttonSave.Size = new Size(75, 23);
            buttonSave.TabIndex = 1;
            buttonSave.Text = "&Spara";
            buttonSave.UseVisualStyleBackColor = true;
            buttonSave.Click += buttonSave_Click;
            // 
            // buttonCancel
            // 
            buttonCancel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            buttonCancel.Location = new Point(319, 3);
            buttonCancel.Name = "buttonCancel";
            buttonCancel.Size = new Size(75, 23);
            buttonCancel.TabIndex = 0;
            buttonCancel.Text = "A&vbryt";
            buttonCancel.UseVisualStyleBackColor = true;
            buttonCancel.Click += buttonCancel_Click;
            // 
            // AliasManager
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(701, 358);
            Controls.Add(propertyGridMain);
            Controls.Add(panelBottom);
            Controls.Add(splitter1);
            Controls.Add(panelLeft);
            Icon = (Icon)resources.GetObject("$this.Icon");
            Name = "AliasManager";
            TabText = "Anslutningshantering";
            Text = "Anslutningshantering";
            FormClosed += AliasManager_FormClosed;
            Load += AliasManager_Load;
            panelLeft.ResumeLayout(false);
            contextMenu.ResumeLayout(false);
            panelBottom.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
