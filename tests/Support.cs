/*
 * Test helpers shared by the other files. ServiceProcess runs Service.exe under mono on a chosen
 * port with its own configuration file, and blocks until the port accepts connections. LogCapture
 * routes log4net into memory, and Ui pumps the Windows Forms message loop and answers modal
 * dialogs by timer. LocalConfiguration resets and seeds the local configuration, while HostWindow
 * and ManagerWindow open the example host and its connection manager and drive them through their
 * controls. Test parallelization is turned off for the assembly, since these helpers share
 * process-wide state: the log4net configuration, the local configuration files and the UI thread's
 * open forms.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using log4net.Appender;
using log4net.Config;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The service stand-in in its own process, on a free port, with its own configuration file.
    /// </summary>
    public sealed class ServiceProcess : IDisposable
    {
        private readonly Process process;

        /// <summary>
        /// The default takes a free port and a fresh file name in the temp directory, so separate
        /// tests never share a service configuration.
        /// </summary>
        public ServiceProcess() : this(FreePort(), Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml"))
        {
        }

        public ServiceProcess(int port, string configurationFile)
        {
            Port = port;
            ConfigurationFile = configurationFile;
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Service.exe");
            // The port and the quoted configuration path follow the quoted exe path as
            // command-line arguments, in that order.
            process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + port + " \"" + configurationFile + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            Stopwatch watch = Stopwatch.StartNew();
            // Polls every 100 ms until a TCP connection succeeds; after 20 seconds the assert
            // fails the test instead of waiting forever.
            while (!Listening(port))
            {
                Assert.True(watch.ElapsedMilliseconds < 20000, "the service did not start");
                Thread.Sleep(100);
            }
        }

        public int Port { get; private set; }
        public string ConfigurationFile { get; private set; }

        /// <summary>
        /// Binding the loopback listener to port 0 lets the operating system pick an unused port;
        /// the listener is stopped at once so the caller can use that port.
        /// </summary>
        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// A successful connect means something listens; a refused connection surfaces as
        /// SocketException and counts as not listening.
        /// </summary>
        private static bool Listening(int port)
        {
            try
            {
                using (TcpClient client = new TcpClient("localhost", port))
                    return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Kill followed by WaitForExit ensures the process has ended before the next test starts
        /// another one.
        /// </summary>
        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }

    /// <summary>
    /// Collects what log4net logs while it is alive.
    /// </summary>
    public sealed class LogCapture : IDisposable
    {
        private readonly MemoryAppender appender = new MemoryAppender();

        /// <summary>
        /// BasicConfigurator attaches the memory appender to the root logger, so events from every
        /// logger land in it from now on.
        /// </summary>
        public LogCapture()
        {
            BasicConfigurator.Configure(appender);
        }

        public string[] Messages
        {
            // Each message is the level name, a space and the rendered text, which is the form the
            // connection-failure test matches by prefix.
            get { return appender.GetEvents().Select(e => e.Level + " " + e.RenderedMessage).ToArray(); }
        }

        public void Dispose()
        {
            // Resetting the configuration removes the appender, so later tests stop collecting
            // into it.
            log4net.LogManager.ResetConfiguration();
        }
    }

    /// <summary>
    /// Runs the message loop of this thread, and answers the modal dialogs that the code opens.
    /// </summary>
    public static class Ui
    {
        /// <summary>
        /// Runs DoEvents every 20 ms until the condition holds, failing the test once the timeout
        /// passes (20 seconds by default); a condition already true returns without pumping.
        /// </summary>
        public static void Pump(Func<bool> until, int timeoutMilliseconds = 20000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!until())
            {
                Assert.True(watch.ElapsedMilliseconds < timeoutMilliseconds, "timed out");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Uses elapsed time as the condition, so Pump(50) processes messages for just over 50 ms.
        /// </summary>
        public static void Pump(int milliseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            Pump(() => watch.ElapsedMilliseconds > milliseconds);
        }

        /// <summary>
        /// The next modal window whose title is the caption gets the answer; the returned texts are
        /// its title and those of its labels and text boxes.
        /// </summary>
        public static System.Collections.Generic.List<string> Answer(string caption, Action<Form> answer)
        {
            System.Collections.Generic.List<string> seen = new System.Collections.Generic.List<string>();
            // A Windows Forms timer ticks on the UI thread, so its handler still runs while a
            // modal dialog's own message loop blocks the caller.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (sender, e) =>
            {
                // Only a visible modal form whose title equals the caption counts; until one
                // appears each tick returns and the timer keeps running.
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Visible && f.Text == caption);
                if (dialog == null)
                    return;
                // Stopping first makes the answer one-shot, so a later dialog with the same
                // caption is left alone.
                timer.Stop();
                seen.Add(dialog.Text);
                seen.AddRange(Texts(dialog));
                answer(dialog);
            };
            timer.Start();
            // The list is returned empty and filled later by the tick, so callers should read it
            // only after the dialog has been handled.
            return seen;
        }

        /// <summary>
        /// Walks the control tree depth first, yielding each child's text before its descendants'
        /// and skipping button captions.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<string> Texts(Control control)
        {
            foreach (Control child in control.Controls)
            {
                if (!(child is Button))
                    yield return child.Text;
                foreach (string text in Texts(child))
                    yield return text;
            }
        }

        /// <summary>
        /// Clicks the button whose DialogResult matches, so the dialog's own click handling runs; a
        /// dialog without one gets the result set directly and is closed.
        /// </summary>
        public static Action<Form> Click(DialogResult result)
        {
            return dialog =>
            {
                Button button = Buttons(dialog).FirstOrDefault(b => b.DialogResult == result);
                if (button != null)
                    button.PerformClick();
                else
                {
                    dialog.DialogResult = result;
                    dialog.Close();
                }
            };
        }

        /// <summary>
        /// Reads a private instance field by name through reflection; a wrong name makes GetField
        /// return null and the call throws.
        /// </summary>
        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(owner);
        }

        /// <summary>
        /// Depth-first search that returns the first control of type T, checking each child before
        /// its descendants, or null when there is none.
        /// </summary>
        public static T Find<T>(Control control) where T : Control
        {
            foreach (Control child in control.Controls)
            {
                T found = child as T ?? Find<T>(child);
                if (found != null)
                    return found;
            }
            return null;
        }

        public static void ClickText(Form dialog, string text)
        {
            // Single throws if no button, or more than one, has that text.
            Buttons(dialog).Single(b => b.Text == text).PerformClick();
        }

        public static System.Collections.Generic.IEnumerable<Button> Buttons(Control control)
        {
            foreach (Control child in control.Controls)
            {
                if (child is Button)
                    yield return (Button)child;
                foreach (Button button in Buttons(child))
                    yield return button;
            }
        }
    }
}

namespace Tests
{
    using Cydemex.CydemexPS.Server.Configuration.CydemexServerSettings;
    using Cydemex.CydemexPS.Server.Configuration.CydemexServerSettings.Connections;
    using Cydemex.CydemexPS.Server.Configuration.RemotingSettings;
    using Host;
    using Plugin.UI.Alias;

    /// <summary>
    /// The local configuration the example host reads.
    /// </summary>
    public static class LocalConfiguration
    {
        public static ConfigurationStore Store
        {
            get { return ConfigurationManager.GetConfigurationManager().Store; }
        }

        public static string FavoritesFile
        {
            get { return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Cydemex\\CydemexPS\\Systemhantering\\"), "FavoriteServers.xml"); }
        }

        /// <summary>
        /// Starts from an empty local configuration with no remote versions and no favourite
        /// servers.
        /// </summary>
        public static void Reset()
        {
            // Deletes the favourites, local configuration and remote versions files, then reloads
            // the remoting settings and the store so in-memory state matches the emptied disk;
            // File.Delete does not throw for a missing file, so a clean machine works too.
            File.Delete(FavoritesFile);
            File.Delete(ConfigurationManager.ConfigurationFile);
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RemotingVersions.xml"));
            RemotingSettingClientManagement.ReloadConfiguration();
            Store.Reload();
        }

        /// <summary>
        /// Each alias becomes a connection to localhost whose database name equals the alias, with
        /// fixed authentication; the store is saved once at the end and the customer is read back
        /// by its Guid.
        /// </summary>
        public static CustomerSettings AddCustomer(ConfigurationStore store, string name, params string[] aliases)
        {
            CustomerSettings customer = store.CreateCustomer();
            customer.CustomerName = name;
            store.AddCustomer(customer);
            foreach (string alias in aliases)
            {
                ConnectionSettings connection = store.CreateConnection(customer.Guid);
                connection.Name = alias;
                connection.Server = "localhost";
                connection.Database = alias;
                connection.Authentication = new AuthenticationSettings("cydemex", "cydemex");
                store.AddConnection(connection, customer.Guid);
            }
            store.Save();
            return store.ReadCustomer(customer.Guid);
        }
    }

    /// <summary>
    /// The example host's window, shown, with the plug-ins as the host joins them.
    /// </summary>
    public sealed class HostWindow : IDisposable
    {
        public HostWindow(params string[] args)
        {
            // Pumping after Show lets the form and its plug-ins finish loading before a test reads
            // the toolbar.
            Form = new MainForm(args);
            Form.Show();
            Ui.Pump(100);
        }

        public MainForm Form { get; private set; }

        public AliasUI AliasUI
        {
            get { return (AliasUI)Form.Host.GetInstance(typeof(AliasUI)); }
        }

        public Plugin.Alias.Alias Alias
        {
            get { return AliasUI.Alias; }
        }

        public T Item<T>(string name) where T : ToolStripItem
        {
            // Items are found by name on the tool strip that is the alias control's first child;
            // an unknown name yields null from the indexer.
            return (T)((ToolStrip)AliasUI.Controls[0]).Items[name];
        }

        public ComboBox ConnectionList
        {
            get { return Item<ToolStripComboBox>("toolStripComboAliasList").ComboBox; }
        }

        public string[] ConnectionListTexts
        {
            // Each item's ToString, in list order.
            get { return ConnectionList.Items.Cast<object>().Select(i => i.ToString()).ToArray(); }
        }

        public void Dispose()
        {
            Form.Close();
            Form.Dispose();
        }
    }
}

namespace Tests
{
    using Plugin.UI.Alias;

    /// <summary>
    /// The connection manager opened with the toolbar's button, worked as a user works it.
    /// </summary>
    public sealed class ManagerWindow : IDisposable
    {
        public ManagerWindow(params string[] args)
        {
            Host = new HostWindow(args);
            // Clicking the new-alias button opens the manager as dock content; after pumping,
            // exactly one AliasManager must be docked or Single throws.
            Host.Item<ToolStripButton>("toolStripButtonNewAlias").PerformClick();
            Ui.Pump(100);
            Manager = Host.Form.DockPanel.Contents.OfType<AliasManager>().Single();
        }

        public HostWindow Host { get; private set; }
        public AliasManager Manager { get; private set; }

        public TreeView Tree
        {
            // The tree, grid and buttons are private fields of the manager, reached by their field
            // names.
            get { return Ui.Field<TreeView>(Manager, "treeMain"); }
        }

        public PropertyGrid Grid
        {
            get { return Ui.Field<PropertyGrid>(Manager, "propertyGridMain"); }
        }

        public Button SaveButton
        {
            get { return Ui.Field<Button>(Manager, "buttonSave"); }
        }

        public Button CancelButton
        {
            get { return Ui.Field<Button>(Manager, "buttonCancel"); }
        }

        /// <summary>
        /// The node reached through these texts from the top, e.g. "Kunder", "Alfa AB".
        /// </summary>
        public TreeNode Node(params string[] texts)
        {
            // Each text picks the single node with that text at the current level, then descends,
            // so ("Kunder", "Tjänstkund") finds the top node and then its child; an empty argument
            // list returns null.
            TreeNodeCollection nodes = Tree.Nodes;
            TreeNode node = null;
            foreach (string text in texts)
            {
                node = nodes.Cast<TreeNode>().Single(n => n.Text == text);
                nodes = node.Nodes;
            }
            return node;
        }

        public string[] Children(params string[] texts)
        {
            return Node(texts).Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray();
        }

        public void Select(params string[] texts)
        {
            Tree.SelectedNode = Node(texts);
            // Pumping lets the selection's handlers run, for example filling the grid, before the
            // caller edits.
            Ui.Pump(50);
        }

        /// <summary>
        /// Sets a property as the grid does when the user types a value: by its label, then the
        /// grid's PropertyValueChanged.
        /// </summary>
        public void Edit(string label, object value)
        {
            // Climbs to the root grid item so the search covers every category, not only the
            // selected item's branch.
            GridItem root = Grid.SelectedGridItem;
            while (root.Parent != null)
                root = root.Parent;
            GridItem item = All(root).First(i => i.Label == label && i.PropertyDescriptor != null);
            // A nested property is set on its parent property's value; a top-level one on the
            // grid's selected object.
            object owner = item.Parent != null && item.Parent.GridItemType == GridItemType.Property ? item.Parent.Value : Grid.SelectedObject;
            object old = item.Value;
            item.PropertyDescriptor.SetValue(owner, value);
            Grid.Refresh();
            // The item is looked up again because Refresh can replace the grid items, so the event
            // carries a current one.
            item = All(root).First(i => i.Label == label && i.PropertyDescriptor != null);
            // OnPropertyValueChanged is protected, so it is invoked by reflection to raise
            // PropertyValueChanged with the old value, as a user edit would.
            typeof(PropertyGrid).GetMethod("OnPropertyValueChanged", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(Grid, new object[] { new PropertyValueChangedEventArgs(item, old) });
        }

        private static System.Collections.Generic.IEnumerable<GridItem> All(GridItem item)
        {
            yield return item;
            foreach (GridItem child in item.GridItems)
                foreach (GridItem found in All(child))
                    yield return found;
        }

        /// <summary>
        /// Opens the context menu on the selected node and clicks the item with that text, or the
        /// sub-item of it.
        /// </summary>
        public void Menu(string text, string subItem = null)
        {
            // The menu is shown at a fixed point on the tree so its opening handlers can set item
            // states before the item is looked up and its Enabled state checked.
            ContextMenuStrip menu = Tree.ContextMenuStrip;
            menu.Show(Tree, 10, 10);
            Ui.Pump(50);
            ToolStripMenuItem item = menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == text);
            Assert.True(item.Enabled, text + " is not enabled");
            ToolStripItem target = subItem == null ? item : item.DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == subItem);
            // The menu is closed before the click, so the action runs with no menu left open.
            menu.Close();
            target.PerformClick();
            Ui.Pump(50);
        }

        public void Dispose()
        {
            Host.Dispose();
        }
    }
}
