/*
 * Exercises the alias toolbar inside a HostWindow: which items show in local mode, and how the
 * connection combo lists each customer as a "** " header followed by its aliases. It also covers
 * how the start argument and the user's pick decide the selected connection, how reloads update
 * the toolbar when run from another thread or when remote versions do not answer, and which
 * windows the button and menu open. Customers added after the window is built are picked up
 * through the refresh button or ReloadConnectionManager.
 */
using System.Linq;
using System.Windows.Forms;
using Plugin.UI.Alias;
using WeifenLuo.WinFormsUI.Docking;
using Xunit;

namespace Tests
{
    public class AliasUITests
    {
        public AliasUITests()
        {
            LocalConfiguration.Reset();
        }

        [Fact]
        public void ToolbarStartsInLocalMode()
        {
            using (HostWindow window = new HostWindow())
            {
                // Available is read instead of Visible, since Visible is false for every item
                // while the tool strip is not on screen.
                Assert.True(window.Item<ToolStripComboBox>("toolStripComboAliasList").Available);
                Assert.True(window.Item<ToolStripButton>("toolStripButtonRefreshAlias").Available);
                Assert.True(window.Item<ToolStripButton>("toolStripButtonNewAlias").Available);
                Assert.True(window.Item<ToolStripButton>("toolStripButtonAdminDbManager").Available);
                Assert.Equal("Lokal konfigurationsdatabas används", window.Item<ToolStripLabel>("toolStripLabelAliasSource").Text);
                Assert.False(window.Item<ToolStripComboBox>("toolStripDependentBinPathList").Available);
                Assert.False(window.Item<ToolStripLabel>("toolStripRemoting").Available);
            }
        }

        [Fact]
        public void ConnectionListGroupsAliasesUnderCustomers()
        {
            LocalConfiguration.AddCustomer(LocalConfiguration.Store, "Beta AB", "Beta lön");
            LocalConfiguration.AddCustomer(LocalConfiguration.Store, "Alfa AB", "Alfa test", "Alfa lön");
            using (HostWindow window = new HostWindow())
            {
                // Customers are ordered by name although Beta AB was added first, while Alfa's
                // aliases keep the order they were given in.
                Assert.Equal(new[] { "** Alfa AB", "Alfa test", "Alfa lön", "** Beta AB", "Beta lön" }, window.ConnectionListTexts);

                window.ConnectionList.SelectedIndex = 2;
                Assert.Equal("Alfa lön", window.Alias.SelectedConnection.Name);
                Assert.Equal("|  Vald anslutning är kopplat till Alfa AB", window.Item<ToolStripLabel>("toolStripLabelCustomer").Text);

                // Index 3 is the Beta AB header; choosing it leaves Alfa lön selected and the
                // customer label unchanged.
                window.ConnectionList.SelectedIndex = 3;
                Assert.Equal("Alfa lön", window.Alias.SelectedConnection.Name);
                Assert.Equal("|  Vald anslutning är kopplat till Alfa AB", window.Item<ToolStripLabel>("toolStripLabelCustomer").Text);

                // Changed outside this program, as another user would.
                Cydemex.CydemexPS.Server.Configuration.CydemexServerSettings.Connections.ConfigurationStore other =
                    new Cydemex.CydemexPS.Server.Configuration.CydemexServerSettings.Connections.ConfigurationStore(
                        Cydemex.CydemexPS.Server.Configuration.CydemexServerSettings.ConfigurationManager.ConfigurationFile);
                // This second store writes the same configuration file, and the refresh button
                // must read Ceta AB back from it.
                LocalConfiguration.AddCustomer(other, "Ceta AB", "Ceta lön");
                window.Item<ToolStripButton>("toolStripButtonRefreshAlias").PerformClick();
                Assert.Equal(new[] { "** Alfa AB", "Alfa test", "Alfa lön", "** Beta AB", "Beta lön", "** Ceta AB", "Ceta lön" }, window.ConnectionListTexts);
            }
        }

        [Fact]
        public void StartArgumentSelectsTheAlias()
        {
            LocalConfiguration.AddCustomer(LocalConfiguration.Store, "Alfa AB", "Alfa lön", "Alfa test");
            using (HostWindow window = new HostWindow("/alias=Alfa test"))
            {
                Assert.Equal("Alfa test", window.Alias.SelectedConnection.Name);

                // A connection the user picks stays chosen when the toolbar is updated again.
                window.ConnectionList.SelectedIndex = 1;
                // Index 1 is Alfa lön, right after the Alfa AB header, so the reload must keep it
                // instead of going back to the start argument's Alfa test.
                window.AliasUI.ReloadConnectionManager();
                Assert.Equal("Alfa lön", window.Alias.SelectedConnection.Name);
            }
            using (HostWindow window = new HostWindow("/alias=Okänd"))
            {
                // An unknown alias leaves nothing selected rather than falling back to any entry.
                Assert.Null(window.Alias.SelectedConnection);
            }
        }

        [Fact]
        public void ReloadFromAnotherThreadUpdatesTheToolbar()
        {
            LocalConfiguration.AddCustomer(LocalConfiguration.Store, "Alfa AB", "Alfa lön");
            using (HostWindow window = new HostWindow())
            {
                LocalConfiguration.AddCustomer(LocalConfiguration.Store, "Beta AB", "Beta lön");
                // The test thread keeps pumping messages until the pool-thread reload ends instead
                // of blocking on it, so any work the reload passes to the UI thread can still run.
                System.Threading.Tasks.Task reload = System.Threading.Tasks.Task.Run(() => window.AliasUI.ReloadConnectionManager());
                Ui.Pump(() => reload.IsCompleted);
                Assert.Equal(new[] { "** Alfa AB", "Alfa lön", "** Beta AB", "Beta lön" }, window.ConnectionListTexts);

                // Versions whose services do not answer, then none again.
                string versions = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "RemotingVersions.xml");
                // One version on a port from ServiceProcess.FreePort, in a file beside the test
                // binaries; the file is deleted below so that later reloads find no remote
                // versions.
                System.IO.File.WriteAllText(versions, "<versions><version name=\"7.1\" server=\"localhost\" port=\"" + ServiceProcess.FreePort() + "\" /></versions>");
                window.AliasUI.ReloadConnectionManager();
                Ui.Pump(50);
                ToolStripLabel label = window.Item<ToolStripLabel>("toolStripLabelAlias");
                Assert.Equal("Kan inte läsa in anslutningar, kontrollera fjärranslutningar.", label.Text);
                System.IO.File.Delete(versions);
                reload = System.Threading.Tasks.Task.Run(() => window.AliasUI.ReloadConnectionManager());
                Ui.Pump(() => reload.IsCompleted);
                // Without the file, the label goes back to Anslutning and the dependent bin path
                // list stays hidden.
                Assert.Equal("Anslutning", label.Text);
                Assert.False(window.Item<ToolStripComboBox>("toolStripDependentBinPathList").Available);
            }
        }

        [Fact]
        public void ButtonsAndMenuOpenTheWindows()
        {
            LocalConfiguration.AddCustomer(LocalConfiguration.Store, "Alfa AB", "Alfa lön");
            using (HostWindow window = new HostWindow())
            {
                window.Item<ToolStripButton>("toolStripButtonNewAlias").PerformClick();
                Ui.Pump(100);
                DockContent manager = window.Form.DockPanel.Contents.OfType<AliasManager>().Single();
                Assert.Equal("Anslutningshantering", manager.Text);
                TreeView tree = Ui.Find<TreeView>(manager);
                // The node keyed customers must hold Alfa AB, with its one alias beneath it.
                TreeNode customers = tree.Nodes["customers"];
                Assert.Equal("Alfa AB", customers.Nodes.Cast<TreeNode>().Single().Text);
                Assert.Equal("Alfa lön", customers.Nodes[0].Nodes.Cast<TreeNode>().Single().Text);

                manager.Close();
                ToolStripMenuItem menuItem = (ToolStripMenuItem)window.Form.MainMenuStrip.Items[0];
                menuItem.DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "Anslutningshantering").PerformClick();
                // The closed manager can still be among the dock panel's contents, so only
                // undisposed ones are counted.
                Assert.Single(window.Form.DockPanel.Contents.OfType<AliasManager>().Where(m => !m.IsDisposed));

                window.Item<ToolStripButton>("toolStripButtonAdminDbManager").PerformClick();
                Assert.Equal("Administrationsdatabas", window.Form.DockPanel.Contents.OfType<AdminDatabaseManager>().Single().Text);
            }
        }
    }
}
