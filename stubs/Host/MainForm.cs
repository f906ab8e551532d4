// The example host's window "Systemhantering": it creates the plug-ins, gives them the host and
// the DockPanel, initializes them (AliasUI last), puts the toolbars of the IMainExtension
// plug-ins on the window and makes a menu item per DockContent plug-in.
using System.Drawing;
using System.Windows.Forms;
using Plugin.UI.Alias;
using PluginInterface;
using WeifenLuo.WinFormsUI.Docking;

namespace Host
{
    public class MainForm : Form
    {
        private readonly PluginHost host;
        private MenuStrip menuStrip;
        private ToolStripMenuItem toolsMenuItem;
        private DockPanel dockPanel;

        public MainForm(string[] args)
        {
            InitializeComponent();
            host = new PluginHost(args);
            host.Add(new Plugin.Remote.Remote());
            host.Add(new Plugin.Alias.Alias());
            host.Add(new Plugin.CydemexInfo.CydemexInfo());
            host.Add(new AliasUI());
            foreach (PluginBase plugin in host.Plugins)
            {
                UIPluginBase uiPlugin = plugin as UIPluginBase;
                if (uiPlugin != null)
                    uiPlugin.DockPanel = dockPanel;
                plugin.Initialize();
            }
            foreach (PluginBase plugin in host.Plugins)
            {
                IMainExtension extension = plugin as IMainExtension;
                if (extension != null)
                {
                    foreach (Control control in extension.Controls)
                    {
                        // Wrapped rather than overflowed: Mono misplaces items that come back
                        // from the overflow.
                        if (control is ToolStrip)
                            ((ToolStrip)control).LayoutStyle = ToolStripLayoutStyle.Flow;
                        control.Dock = DockStyle.Top;
                        Controls.Add(control);
                        control.BringToFront();
                    }
                }
                UIPluginBase uiPlugin = plugin as UIPluginBase;
                if (uiPlugin != null && uiPlugin.Category == UIPluginCategory.DockContent)
                {
                    Icon icon = uiPlugin.Icon;
                    ToolStripMenuItem item = new ToolStripMenuItem(uiPlugin.Caption, icon == null ? null : icon.ToBitmap());
                    item.Click += (sender, e) => uiPlugin.MainInterface.Show(dockPanel);
                    toolsMenuItem.DropDownItems.Add(item);
                }
            }
            dockPanel.BringToFront();
        }

        public PluginHost Host
        {
            get { return host; }
        }

        public DockPanel DockPanel
        {
            get { return dockPanel; }
        }

        private void InitializeComponent()
        {
            this.menuStrip = new MenuStrip();
            this.toolsMenuItem = new ToolStripMenuItem();
            this.dockPanel = new DockPanel();
            this.menuStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // menuStrip
            // 
            this.menuStrip.Items.AddRange(new ToolStripItem[] { this.toolsMenuItem });
            this.menuStrip.Name = "menuStrip";
            // 
            // toolsMenuItem
            // 
            this.toolsMenuItem.Name = "toolsMenuItem";
            this.toolsMenuItem.Text = "Verktyg";
            // 
            // dockPanel
            // 
            this.dockPanel.Dock = DockStyle.Fill;
            this.dockPanel.DocumentStyle = DocumentStyle.DockingWindow;
            this.dockPanel.Name = "dockPanel";
            this.dockPanel.Theme = new DockTheme();
            // 
            // MainForm
            // 
            this.ClientSize = new Size(1024, 700);
            this.Controls.Add(this.dockPanel);
            this.Controls.Add(this.menuStrip);
            this.IsMdiContainer = true;
            this.MainMenuStrip = this.menuStrip;
            this.Name = "MainForm";
            this.Text = "Systemhantering";
            this.menuStrip.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }

    /// <summary>
    /// DockPanelSuite needs a theme other than its built-in default to show windows; this one
    /// takes over the default's factories.
    /// </summary>
    public class DockTheme : ThemeBase
    {
        public DockTheme()
        {
            DockPanelExtender defaults = new DockPanel().Theme.Extender;
            Extender.AutoHideStripFactory = defaults.AutoHideStripFactory;
            Extender.AutoHideWindowFactory = defaults.AutoHideWindowFactory;
            Extender.WindowSplitterControlFactory = defaults.WindowSplitterControlFactory;
            Extender.DockWindowFactory = defaults.DockWindowFactory;
            Extender.DockPaneSplitterControlFactory = defaults.DockPaneSplitterControlFactory;
            Extender.DockPaneCaptionFactory = defaults.DockPaneCaptionFactory;
            Extender.DockPaneStripFactory = defaults.DockPaneStripFactory;
            Extender.DockIndicatorFactory = defaults.DockIndicatorFactory;
            Extender.DockOutlineFactory = defaults.DockOutlineFactory;
            Extender.PaneIndicatorFactory = defaults.PaneIndicatorFactory;
            Extender.PanelIndicatorFactory = defaults.PanelIndicatorFactory;
        }
    }
}
