/*
 * Builds a tool strip plugin that lets the user pick a remote bin path and a database connection
 * from the host window. Initialize creates the controls and then runs UpdateSite. UpdateSite
 * refreshes the bin path list, restores the current bin path, refills the connection list, shows
 * where configuration comes from and applies a /alias= start argument. ReloadConnectionManager
 * refreshes the Alias plugin's managers and reruns UpdateSite; the refresh button, the first
 * drop-down of an empty connection list and a user change of bin path all lead to it. Both list
 * fillers lock their combo box with a 10 ms try and move to the UI thread when called from
 * elsewhere, while m_suppressSelectionChanged stops code-driven selection changes from starting
 * another reload.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using log4net;
using Plugin.Alias;
using PluginInterface;
using WeifenLuo.WinFormsUI.Docking;
using Cydemex.CydemexPS.Server.Configuration.CydemexServerSettings.Connections;
using Cydemex.CydemexPS.Server.Configuration.Management;
using Plugin.Remote;
using Cydemex.CydemexPS.Server.Configuration.RemotingSettings;

using CydemexBinPath = Cydemex.CydemexPS.Server.Configuration.RemotingSettings.RemotingVersion;

namespace Plugin.UI.Alias
{
    using Remote = Plugin.Remote.Remote;

    /// <summary>
    /// Pairs a display caption with the object it stands for, so the connection combo can hold both
    /// customer header strings and ConnectionSettings objects and show each by caption.
    /// </summary>
    internal class ComboItem
    {
        private object _tag;
        private string _caption;

        /// <summary>
        /// Holds the original object; GetSelectedConnection tells connections from customer headers
        /// by testing the type stored here.
        /// </summary>
        public object Tag
        {
            get { return _tag; }
            set { _tag = value; }
        }

        public string Caption
        {
            get { return _caption; }
            set { _caption = value; }
        }

        /// <summary>
        /// The combo box shows items through ToString, so this caption is the text the user sees in
        /// the list.
        /// </summary>
        public override string ToString()
        {
            return Caption;
        }
    }

    /// <summary>
    /// Anslutning UI ägare
    /// </summary>
    public class AliasUI : UIPluginBase, IMainExtension
    {
        //instans av alias
        private Plugin.Alias.Alias _alias = null;
        // Gränssnitt för aliashanteringen
        private AliasManager _aliasManager = null;
        /// <summary>
        /// Built on first use of AdminDatabase and built again after the form has been disposed.
        /// </summary>
        private AdminDatabaseManager _adminManager = null;
        //AliasUI verktygsfält
        private ToolStrip toolStripAlias;
        private ToolStripLabel toolStripLabelAlias;
        /// <summary>
        /// Holds customer header rows, each followed by that customer's connections, as filled by
        /// FillConnectionList.
        /// </summary>
        private ToolStripComboBox toolStripComboAliasList;
        private ToolStripButton toolStripButtonNewAlias;
        private ToolStripButton toolStripButtonAdminDbManager;
        private ToolStripLabel toolStripLabelAliasSource;
        // ändrat till public av anslutningshanterarens publicering
        public ToolStripComboBox m_toolStripDependentBinPathList;
        private ToolStripButton toolStripButtonRefreshAlias;
        /// <summary>
        /// Label beside the bin path list; UpdateDependentBinPaths hides it when there are no
        /// dependent bin paths.
        /// </summary>
        private ToolStripLabel toolStripRemoting;
        private ToolStripLabel toolStripLabelCustomer;
        /// <summary>
        /// Stays true until Initialize has built the controls; while true, UpdateDependentBinPaths
        /// leaves the bin path items untouched.
        /// </summary>
        private bool initializing = true;
        /// <summary>
        /// Set while code changes the bin path selection, so the SelectedIndexChanged handler
        /// returns at once instead of storing the path and reloading, which would run UpdateSite
        /// again.
        /// </summary>
        private bool m_suppressSelectionChanged = false;
        //instans av AliasUI klassen
        private static AliasUI instance;
        // Instans av fjärranslutning
        private Remote _remote;

        //resurser för klassen
        private System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Resources));

        public AliasUI()
        {
            // The static Instance property returns the AliasUI constructed last.
            instance = this;
        }
        #region Properties and events

        /// <summary>
        /// Name of plugin
        /// </summary>
        public override string Name
        {
            get { return "Alias UI"; }
        }

        public override string Description
        {
            get { return "Verktyg för att hantera Cydemex PS alias."; }
        }

        public override string Author
        {
            get { return "Nils Berg"; }
        }

        /// <summary>
        /// Initiera
        /// </summary>
        public override void Initialize()
        {
            //uppdatera anslutningshanteraren
            Alias.RefreshConnectionManager();
            // The controls must exist before UpdateSite runs, because UpdateSite reads and fills
            // them.
            InitializeComponent();

            //uppdatera systemkomponenterna
            initializing = false;
            // Runs only after initializing is cleared, so this first pass already fills the bin
            // path list.
            UpdateSite();
        }

        /// <summary>
        /// Shows or hides tool strip items by whether dependent bin paths exist and whether the
        /// remote server answers, then refills the given combo with the bin paths while keeping its
        /// selected index.
        /// </summary>
        private void UpdateDependentBinPaths(ComboBox comboBox)
        {
            //om monitor lock kan tas
            if (!System.Threading.Monitor.TryEnter(comboBox, 10))
            {
                // Another caller has held the lock for more than 10 ms; this update is skipped
                // rather than waited for.
                return;
            }

            try
            {
                if (comboBox.InvokeRequired)
                {
                    // Runs again on the UI thread, which takes the lock itself, so it is let go
                    // meanwhile.
                    System.Threading.Monitor.Exit(comboBox);
                    try
                    {
                        // Invoke blocks until the UI thread has finished the nested call; the lock
                        // is then taken back so the final Exit stays balanced.
                        comboBox.Invoke(new Action<ComboBox>((d) => UpdateDependentBinPaths(d)), comboBox);
                    }
                    finally
                    {
                        System.Threading.Monitor.Enter(comboBox);
                    }
                }
                else
                {
                    #region Alla metoder som ska ske i UI tråden läggs här
                    // Resets the active system and subsystem to their default values before the
                    // bin paths are read.
                    RemotingSettingClientManagement.SetAktivtSystem(
                        default(RemotingSettings.System),
                        default(RemotingSettings.DelSystem)
                    );
                        
                    //Hämta alla bin paths
                    CydemexBinPath[] dependentbinpaths = RemotingSettingClientManagement.GetDependentBinPaths();
                    toolStripRemoting.Visible = Alias.ConnectedToRemoteServer;
                    comboBox.Visible = Alias.ConnectedToRemoteServer;
                    toolStripRemoting.ToolTipText = Alias.ConnectedToRemoteServerInfo;

                    // No dependent bin paths: the plain connection controls are shown and the
                    // remote label and bin path list are hidden, whatever the server state.
                    if (dependentbinpaths.Count() == 0)
                    {
                        toolStripLabelAlias.Visible = true;
                        toolStripLabelAlias.Text = "Anslutning";
                        toolStripLabelAlias.ForeColor = System.Drawing.Color.FromName("ControlText");
                        toolStripComboAliasList.Visible = true;
                        toolStripButtonAdminDbManager.Visible = true;
                        toolStripRemoting.Visible = false;
                        comboBox.Visible = false;
                    }
                    else
                    {
                        comboBox.Visible = true;
                        toolStripRemoting.Visible = true;

                        if (Alias.ConnectedToRemoteServer)
                        {
                            toolStripComboAliasList.Visible = true;
                            toolStripButtonAdminDbManager.Visible = true;

                            toolStripLabelAlias.ToolTipText = Alias.ConnectedToRemoteServerInfo;
                            toolStripLabelAlias.Text = "Anslutning";
                            toolStripLabelAlias.ForeColor = System.Drawing.Color.FromName("ControlText");
                        }
                        else
                        {
                            // There are bin paths but no answer from the remote server, so the
                            // connection list and admin button are hidden and the label turns red
                            // with a hint to check remote connections.
                            toolStripComboAliasList.Visible = false;
                            toolStripButtonAdminDbManager.Visible = false;
                            toolStripLabelAlias.Text = "Kan inte läsa in anslutningar, kontrollera fjärranslutningar.";
                            toolStripLabelAlias.ForeColor = System.Drawing.Color.Red;
                        }
                    }
                    // The hosted ComboBox does not hide its ToolStripComboBox under Mono.
                    m_toolStripDependentBinPathList.Visible = dependentbinpaths.Count() != 0;
                    if (!initializing)
                    {
                        //toolStripDependentBinPathList
                        int selectedIndex = m_toolStripDependentBinPathList.ComboBox.SelectedIndex;

                        //Rensa
                        m_toolStripDependentBinPathList.ComboBox.Items.Clear();
                        //Lägg till
                        m_toolStripDependentBinPathList.ComboBox.Items.AddRange(dependentbinpaths);
                        // Restores the earlier index after the refill. For example, index 2 stays
                        // 2 if the new list has at least three items, and -1 stays unselected. An
                        // index past the new end throws, and the catch below logs it.
                        try
                        {
                            // The flag keeps the restore from counting as a user choice of bin
                            // path.
                            m_suppressSelectionChanged = true;
                            m_toolStripDependentBinPathList.ComboBox.SelectedIndex = selectedIndex;
                        }
                        finally
                        {
                            m_suppressSelectionChanged = false;
                        }
                    }

                    m_toolStripDependentBinPathList.ComboBox.Invalidate();
                        
                    #endregion
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged. The lock is released here because the return skips the
                // Exit at the end.
                logger.Error(ex.Message);
                System.Threading.Monitor.Exit(comboBox);
                return;
            }
            System.Threading.Monitor.Exit(comboBox);
        }

        /// <summary>
        /// Releases nothing; this method does not dispose the dock forms or the tool strip.
        /// </summary>
        public override void Dispose()
        {
        }

        public override UIPluginCategory Category
        {
            get { return UIPluginCategory.DockContent; }
        }

        public override Icon Icon
        {
            get
            {
                // Builds the plugin icon from the same "database" resource image that the manager
                // button uses.
                return IconFromImage(resources.GetObject("database") as Image);
            }
        }

        public override string Caption
        {
            get
            {
                return "Anslutningshantering";
            }
        }

        public override DockContent MainInterface
        {
            get
            {
                // A new AliasManager is built when none exists or the last one was disposed.
                // ReloadConnectionManager also drops a hidden one, so it is rebuilt here.
                if ((_aliasManager == null) || _aliasManager.IsDisposed)
                    _aliasManager = new AliasManager(this);
                return _aliasManager;
            }
        }

        public DockContent AdminDatabase
        {
            get
            {
                // Follows the same lazy rule as MainInterface, for the administration database
                // form.
                if ((_adminManager == null) || _adminManager.IsDisposed)
                    _adminManager = new AdminDatabaseManager(this);
                return _adminManager;
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Uppdatera alla systemkomponenter
        /// </summary>
        private void UpdateSite()
        {
            // Any exception in the steps below, IsAlive included, ends the update after logging,
            // so the later steps such as filling the connection list are skipped.
            try
            {
                Alias.ConfManager.IsAlive();

            // The bin path list must be filled before the current bin path is looked up in it by
            // name.
            this.UpdateDependentBinPaths(m_toolStripDependentBinPathList.ComboBox);

            //välj aktuellt system
            if (Alias.CurrentDependendentBinPath != null)
            {
                // Suppressed so that reselecting the stored bin path does not store it again and
                // start a reload.
                m_suppressSelectionChanged = true;
                try
                {
                    // FindString matches the first item that begins with the name, ignoring case,
                    // and returns -1 when none does.
                    PluginInterface.ThreadSafe.ComboBox.setSelectedIndex(m_toolStripDependentBinPathList.ComboBox, m_toolStripDependentBinPathList.ComboBox.FindString(Alias.CurrentDependendentBinPath.Name));
                }
                finally
                {
                    m_suppressSelectionChanged = false;
                }
            }

            #region Update connection list

            //toolStripComboAliasList
            FillConnectionList(toolStripComboAliasList.ComboBox);

            #endregion

            #region uppdatera konfigurationsinformation

            // Sets the source label's text and tooltip from the management database settings.
            this.UpdateAliasSource();

            #endregion

            #region Välj anslutning från startargument

            // The connection given with /alias= on the command line is selected while no
            // connection is chosen, so a later choice of the user's stays.
            string aliasArgument = Host.GetPartialArg("/alias=", Host.Arguments);
            if (!string.IsNullOrEmpty(aliasArgument) && Alias.SelectedConnection == null)
                Alias.SelectConnection(aliasArgument);

            #endregion
            }
            catch (Exception ex)
            {
                logger.Error("fel", ex);
                return;
            }
            return;
        }
        
        /// <summary>
        /// Clears the combo and lists every customer in sorted order, each as a "** name" header
        /// row followed by that customer's connections. Nothing is added when no connection manager
        /// exists.
        /// </summary>
        internal void FillConnectionList(ComboBox comboBox)
        {
            //om monitor lock kan tas
            if (!System.Threading.Monitor.TryEnter(comboBox, 10))
            {
                return;
            }

            try
            {
                if (comboBox.InvokeRequired)
                {
                    // The lock is let go while the UI thread runs the call, which takes it itself.
                    System.Threading.Monitor.Exit(comboBox);
                    try
                    {
                        comboBox.Invoke(new Action<ComboBox>((d) => FillConnectionList(d)), comboBox);
                    }
                    finally
                    {
                        System.Threading.Monitor.Enter(comboBox);
                    }
                }
                else
                {
                    comboBox.DropDownHeight = 420;
                    comboBox.Items.Clear();
                    comboBox.Text = string.Empty;
                    if (Alias.ConnectionManager != null)
                    {
                        CustomerSettingsInfo[] customers =
                                    Alias.ConnectionManager.EnumerateCustomerInfos();
                        // Array.Sort uses CustomerSettingsInfo's own ordering, so the header rows
                        // appear in that order.
                        Array.Sort(customers);
                        foreach (CustomerSettingsInfo settingsInfo in customers)
                        {
                            // Header rows carry a plain string as Tag, so GetSelectedConnection
                            // returns null for them.
                            AddItem("** " + settingsInfo.Name);
                            CustomerSettings customer =
                                Alias.CrudOperationsManager.ReadCustomer(settingsInfo.Guid);
                            foreach (ConnectionSettings connection in customer.Connections)
                            {
                                // The customer's Guid is stored on each connection so that the
                                // selection handler can read the customer name later.
                                connection.ParentGuid = settingsInfo.Guid;
                                AddItem(connection);
                            }
                        }
                    }
                }
            }
            finally
            {
                // The lock is released in every case here, and exceptions pass on to the caller.
                System.Threading.Monitor.Exit(comboBox);
            }
        }


        /// <summary>
        /// Uppdatera konfigurationsinformationen
        /// </summary>
        private void UpdateAliasSource()
        {
            // Uppdatera informationen för administrationsdatabas eller lokala
            // databasen
            try
            {
                // The text says whether the administration database or the local configuration
                // database is in use. The tooltip names server.database, for example
                // "Administrationsdatabasen SRV.ConfDb används".
                if (ManagementDatabaseManager.Instance().UseAdministrationDatabase)
                {

                    PluginInterface.ThreadSafe.ToolStripItem.SetText(toolStripLabelAliasSource, "Administrationsdatabas används");
                    string tooltipText = "Administrationsdatabasen "
                        + ManagementDatabaseManager.Instance().ManagementSettings.AdministrationDatabaseSettings.Server +
                            "." + ManagementDatabaseManager.Instance().ManagementSettings.AdministrationDatabaseSettings.Database +
                        " används";

                    PluginInterface.ThreadSafe.ToolStripItem.SetToolTipText(toolStripLabelAliasSource, tooltipText);
                }
                else
                {
                    PluginInterface.ThreadSafe.ToolStripItem.SetText(toolStripLabelAliasSource, "Lokal konfigurationsdatabas används");

                    string tooltipText = "Lokal konfigurationsdatabas används";

                    PluginInterface.ThreadSafe.ToolStripItem.SetToolTipText(toolStripLabelAliasSource, tooltipText);
                }
            }
            catch (Exception ex)
            {
                // On failure the label keeps its previous text and tooltip.
                logger.Error("Fel vid hämtning av konfigurationsinformation", ex);
            }
        }

        #region Add/remove

        /// <summary>
        /// Items always go to the connection list's own combo box, not to a box passed to
        /// FillConnectionList. When called from another thread, it reruns itself on the UI thread.
        /// </summary>
        private void AddItem(object obj)
        {
            ComboBox comboBox = toolStripComboAliasList.ComboBox;
            if (comboBox.InvokeRequired)
            {
                comboBox.Invoke(new Action<object>((o) => AddItem(o)), obj);
                return; // Avlutat med Invoke
            }
            ComboItem item = new ComboItem();
            // The caption is ToString taken at add time and is not updated later.
            item.Caption = obj.ToString();
            item.Tag = obj;
            comboBox.Items.Add(item);
        }

        /// <summary>
        /// Returns null when nothing is selected or when a customer header row is selected.
        /// </summary>
        internal ConnectionSettings GetSelectedConnection()
        {
            ComboItem item = (ComboItem)toolStripComboAliasList.SelectedItem;
            if (item == null || !(item.Tag is ConnectionSettings))
                return null;
            return (ConnectionSettings)item.Tag;
        }
        #endregion

        #endregion

        #region Component layout code

        /// <summary>
        /// Initiera komponenter för klassen
        /// </summary>
        private void InitializeComponent()
        {
                #region Initialize components

                this.toolStripRemoting = new ToolStripLabel();
                m_toolStripDependentBinPathList = new ToolStripComboBox();
                this.toolStripAlias = new ToolStrip();
                this.toolStripLabelAlias = new ToolStripLabel();
                this.toolStripComboAliasList = new ToolStripComboBox();
                this.toolStripButtonNewAlias = new System.Windows.Forms.ToolStripButton();
                this.toolStripButtonAdminDbManager = new System.Windows.Forms.ToolStripButton();
                this.toolStripLabelAliasSource = new System.Windows.Forms.ToolStripLabel();
                this.toolStripButtonRefreshAlias = new System.Windows.Forms.ToolStripButton();
                this.toolStripLabelCustomer = new ToolStripLabel();
                #endregion

                #region ToolStripAlias

                this.toolStripAlias.Items.AddRange(
                    new ToolStripItem[] {
                        this.toolStripRemoting,
                        this.m_toolStripDependentBinPathList,
                        this.toolStripLabelAlias,
                        this.toolStripComboAliasList,
                        this.toolStripButtonRefreshAlias,
                        this.toolStripButtonNewAlias,
                        this.toolStripButtonAdminDbManager,
                        this.toolStripLabelAliasSource,
                        this.toolStripLabelCustomer
                    });
                this.toolStripAlias.Location = new System.Drawing.Point(0, 0);
                this.toolStripAlias.Name = "toolStripAlias";
                this.toolStripAlias.Size = new System.Drawing.Size(1008, 25);
                this.toolStripAlias.TabIndex = 5;
                this.toolStripAlias.Text = "Anslutning";
                this.toolStripAlias.ShowItemToolTips = true;
                this.toolStripAlias.LayoutCompleted +=
                    new EventHandler(toolStripAlias_LayoutCompleted);

                #endregion

                #region ToolStripRemoting

                this.toolStripRemoting.Name = "toolStripRemoting";
                this.toolStripRemoting.Size = new System.Drawing.Size(300, 22);
                this.toolStripRemoting.Text = "Kluster";
                this.toolStripRemoting.ToolTipText = "";

                #endregion

                #region ToolStripDependentBinPathList

                this.m_toolStripDependentBinPathList.Name = "toolStripDependentBinPathList";
                this.m_toolStripDependentBinPathList.Size = new System.Drawing.Size(250, 25);
                this.m_toolStripDependentBinPathList.ToolTipText = "";
                this.m_toolStripDependentBinPathList.DropDownStyle = ComboBoxStyle.DropDownList;
                this.m_toolStripDependentBinPathList.SelectedIndexChanged +=
                    toolStripDependentBinPathList_SelectedIndexChanged;
                this.m_toolStripDependentBinPathList.DropDown +=
                    toolStripDependentBinPathList_DropDown;
                #endregion

                #region ToolStripLabelAlias

                this.toolStripLabelAlias.Name = "toolStripLabelAlias";
                this.toolStripLabelAlias.Size = new System.Drawing.Size(32, 22);
                this.toolStripLabelAlias.Text = "Anslutning";
                this.toolStripLabelAlias.ToolTipText = "Anslutningsverktygsfält";

                #endregion

                #region ToolStripComboAliasList

                this.toolStripComboAliasList.Name = "toolStripComboAliasList";
                this.toolStripComboAliasList.Size = new System.Drawing.Size(250, 25);
                this.toolStripComboAliasList.ToolTipText = "Vald anslutning";
                this.toolStripComboAliasList.DropDownStyle = ComboBoxStyle.DropDownList;
                this.toolStripComboAliasList.SelectedIndexChanged +=
                    new EventHandler(toolStripComboAliasList_SelectedIndexChanged);
                this.toolStripComboAliasList.DropDown +=
                    new EventHandler(initializeToolStripComboAliasList);

                #endregion

                #region ToolStripButtonNewAlias

                this.toolStripButtonNewAlias.DisplayStyle = ToolStripItemDisplayStyle.Image;
                this.toolStripButtonNewAlias.Image = ((System.Drawing.Image)(resources.GetObject("database")));
                this.toolStripButtonNewAlias.ImageTransparentColor = System.Drawing.Color.Magenta;
                this.toolStripButtonNewAlias.Name = "toolStripButtonNewAlias";
                this.toolStripButtonNewAlias.Size = new System.Drawing.Size(23, 22);
                this.toolStripButtonNewAlias.Text = Caption;
                this.toolStripButtonNewAlias.ToolTipText =
                    "Hantera anslutningar med anslutningshanteraren";
                this.toolStripButtonNewAlias.DisplayStyle =
                    ToolStripItemDisplayStyle.Image;
                this.toolStripButtonNewAlias.Click +=
                    new EventHandler(toolStripButtonNewAlias_Click);

                #endregion

                #region ToolStripButtonAdminDbManager

                this.toolStripButtonAdminDbManager.DisplayStyle = ToolStripItemDisplayStyle.Image;
                this.toolStripButtonAdminDbManager.Image = ((System.Drawing.Image)(resources.GetObject("database_go")));
                this.toolStripButtonAdminDbManager.ImageTransparentColor = System.Drawing.Color.Magenta;
                this.toolStripButtonAdminDbManager.Name = "toolStripButtonAdminDbManager";
                this.toolStripButtonAdminDbManager.Size = new System.Drawing.Size(23, 22);
                this.toolStripButtonAdminDbManager.Text = "Administrationsdatabas";
                this.toolStripButtonAdminDbManager.ToolTipText =
                    "Hantera administrationsdatabas";
                this.toolStripButtonAdminDbManager.DisplayStyle =
                    ToolStripItemDisplayStyle.ImageAndText;
                this.toolStripButtonAdminDbManager.Click +=
                    new EventHandler(toolStripButtonAdminDbManager_Click);
                #endregion

                #region ToolStripLabelAliasSource

                this.toolStripLabelAliasSource.Name = "toolStripLabelAliasSource";
                this.toolStripLabelAliasSource.Size = new System.Drawing.Size(300, 22);
                this.toolStripLabelAliasSource.Text = "";
                this.toolStripLabelAliasSource.ToolTipText = "";
                this.toolStripLabelAliasSource.ForeColor = System.Drawing.SystemColors.GrayText;


                #endregion

                #region ToolStripButtonRefreshAlias

                this.toolStripButtonRefreshAlias.DisplayStyle = ToolStripItemDisplayStyle.Image;
                this.toolStripButtonRefreshAlias.Image = ((System.Drawing.Image)(resources.GetObject("database_refresh")));
                this.toolStripButtonRefreshAlias.ImageTransparentColor = System.Drawing.Color.Magenta;
                this.toolStripButtonRefreshAlias.Name = "toolStripButtonRefreshAlias";
                this.toolStripButtonRefreshAlias.Size = new System.Drawing.Size(23, 22);
                this.toolStripButtonRefreshAlias.Text = "Uppdatera";
                this.toolStripButtonRefreshAlias.ToolTipText = "Uppdatera anslutningslista";
                this.toolStripButtonRefreshAlias.DisplayStyle =
                    ToolStripItemDisplayStyle.Image;
                this.toolStripButtonRefreshAlias.Click +=
                    new EventHandler(toolStripButtonRefreshAlias_Click);
                #endregion

                #region ToolStripLabelCustomer

                toolStripLabelCustomer.ForeColor = System.Drawing.SystemColors.GrayText;
                this.toolStripLabelCustomer.Name = "toolStripLabelCustomer";
                this.toolStripLabelCustomer.Size = new System.Drawing.Size(32, 22);
                this.toolStripLabelCustomer.Text = "";
                this.toolStripLabelCustomer.ToolTipText = "Vald anslutning tillhör kund";

                #endregion
        }

        void toolStripAlias_LayoutCompleted(object sender, EventArgs e)
        {
            // This runs after every layout pass; the admin button follows the connection list,
            // which UpdateDependentBinPaths hides when the remote server does not answer.
            this.toolStripButtonAdminDbManager.Visible = this.toolStripComboAliasList.Available;
            // The source label is set visible again on every layout pass.
            this.toolStripLabelAliasSource.Visible = true;
        }

        //menu aktion eller UI initializing react
        internal void initializeToolStripComboAliasList()
        {
            // true means the connection manager is reloaded only if its configuration has changed.
            ReloadConnectionManager(true);
            Alias.RefreshConnections();
            // The list is refilled even when no reload happened, so it shows the refreshed
            // connections.
            FillConnectionList(toolStripComboAliasList.ComboBox);
        }

        //UI event react
        private void toolStripButtonRefreshAlias_Click(object sender, EventArgs e)
        {
            initializeToolStripComboAliasList();
        }

        //UI event react
        private void toolStripButtonNewAlias_Click(object sender, EventArgs e)
        {
            // Shows the connection manager form in the host's dock panel, building the form first
            // if needed.
            MainInterface.Show(DockPanel);
        }

        //UI event react
        private void toolStripButtonAdminDbManager_Click(object sender, EventArgs e)
        {
            AdminDatabase.Show(DockPanel);
        }

        //UI event react
        private void initializeToolStripComboAliasList(object sender, EventArgs e)
        {
            // The list loads on the first drop-down only; drop-downs of a filled list do not
            // reload, only the refresh button does.
            if (toolStripComboAliasList.ComboBox.Items.Count == 0)
                toolStripButtonRefreshAlias_Click(sender, e);
        }

        //UI event react
        private void toolStripComboAliasList_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Header rows give null, which leaves the selected connection and the customer label
            // unchanged.
            ConnectionSettings selectedConnection = GetSelectedConnection();
            if (selectedConnection != null)
            {
                Alias.SelectedConnection = selectedConnection;
                string customerName =
                    Alias.CrudOperationsManager.ReadCustomer(
                        Alias.SelectedConnection.ParentGuid
                    ).CustomerName;
                // Uses the ParentGuid set in FillConnectionList to read the customer again through
                // CrudOperationsManager.
                toolStripLabelCustomer.Text = "|  Vald anslutning är kopplat till " + customerName;
            }
        }

        //UI event react
        void toolStripDependentBinPathList_DropDown(object sender, EventArgs e)
        {            
        }

        //UI event react
        void toolStripDependentBinPathList_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Selection changes made by code are ignored here.
            if (m_suppressSelectionChanged)
                return;
            // A user's choice of bin path becomes the current one and forces a full reload, which
            // reruns UpdateSite.
            Alias.CurrentDependendentBinPath = (CydemexBinPath)m_toolStripDependentBinPathList.SelectedItem;
            ReloadConnectionManager(false);
        }
        #endregion

        /// <summary>
        /// Ladda om anslutningshanteraren i fall det finns en ändring
        /// </summary>
        public void ReloadConnectionManager(bool reloadOnlyIfChangesExists)
        {
            // With false the reload always runs. With true it runs only when a connection manager
            // exists and reports changed configuration; for example, true with no manager does
            // nothing.
            if (
                !reloadOnlyIfChangesExists
                ||
                (
                    reloadOnlyIfChangesExists
                     &&
                    (Alias.ConnectionManager != null)
                     &&
                    Alias.ConnectionManager.HasConfigurationChanged()
                )
               )
            {
                Alias.RefreshConnectionManager();
                // tvinga in nya förändringar
                RemotingSettingClientManagement.ReloadConfiguration();
                //Uppdatera instansen, men inte en som visas
                if ((_aliasManager != null) && _aliasManager.IsHidden)
                    _aliasManager = null;

                //Försök rekonnect databasen.
                Alias.RefreshCrud();

                //Läs in fjärrkonfigurationen
                Alias.RefreshConnectionManager();

                // Refills both lists and the labels from the reloaded state.
                UpdateSite();
            }
        }

        /// <summary>
        /// Ladda om anslutningshanteraren
        /// </summary>
        public void ReloadConnectionManager()
        {
            // The parameterless form always reloads.
            ReloadConnectionManager(false);
        }

        #region exposed methods

        public static AliasUI Instance
        {
            get
            {
                // Null until an AliasUI has been constructed.
                return instance;
            }
        }

        /// <summary>
        /// Instans av alias
        /// </summary>
        public Plugin.Alias.Alias Alias
        {
            get
            {
                if (_alias == null)
                {
                    // Fetched from the host and cached. The cache is checked on every read, so a
                    // null result is fetched again next time.
                    _alias = (Plugin.Alias.Alias)Host.PluginServices.GetInstance(typeof(Plugin.Alias.Alias));
                }

                return _alias;
            }
        }

        /// <summary>
        /// Instans av fjärranslutning
        /// </summary>
        public Remote Remote
        {
            get
            {
                if (_remote == null)
                {
                    // Inside the host, the host's instance is used; otherwise a new one is created
                    // and initialized here.
                    if (IsInPluginEnvironment)
                    {
                        _remote = (Remote)Host.GetInstance(typeof(Remote));
                    }
                    else
                    {
                        _remote = new Remote();
                        _remote.Initialize();
                    }
                }

                return _remote;
            }
        }

        public System.Windows.Forms.Control[] Controls
        {
            get
            {
                // The tool strip is the only control handed out; every other item lives inside it.
                return new Control[] { toolStripAlias };
            }
        }

        /// <summary>
        /// The logger is named after AliasUI, taken from the declaring type of the static
        /// initializer.
        /// </summary>
        private static readonly ILog logger =
            LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        #endregion
    }
}
