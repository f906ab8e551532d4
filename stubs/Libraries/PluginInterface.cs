// Stand-in for the plug-in host's SDK (namespace PluginInterface): the plug-in base classes, the
// host interface, the UI marshalling helpers and the input dialog, with the members the plug-ins
// call. The host itself is the example in stubs/Host.
using System;
using System.Drawing;
using System.Windows.Forms;
using WeifenLuo.WinFormsUI.Docking;

namespace PluginInterface
{
    /// <summary>
    /// Base of every event that plug-ins send each other through the host.
    /// </summary>
    public class PluginEventArgs : EventArgs
    {
    }

    public delegate void PluginEventHandler(object sender, PluginEventArgs e);

    public interface IPluginServices
    {
        PluginBase GetInstance(Type type);
    }

    /// <summary>
    /// What the host offers its plug-ins.
    /// </summary>
    public interface IPluginHost : IPluginServices
    {
        string[] Arguments { get; }
        IPluginServices PluginServices { get; }
        event PluginEventHandler PluginEvent;
        string GetPartialArg(string prefix, string[] args);
        void FireEvent(object sender, PluginEventArgs e);
    }

    public abstract class PluginBase
    {
        private IPluginHost host;

        public abstract string Name { get; }
        public abstract string Description { get; }
        public abstract string Author { get; }
        public abstract void Initialize();
        public abstract void Dispose();

        public IPluginHost Host
        {
            get { return host; }
            set { host = value; }
        }

        public bool IsInPluginEnvironment
        {
            get { return host != null; }
        }
    }

    public enum UIPluginCategory
    {
        DockContent
    }

    /// <summary>
    /// A plug-in with a window that the host shows in its DockPanel.
    /// </summary>
    public abstract class UIPluginBase : PluginBase
    {
        private DockPanel dockPanel;

        public abstract UIPluginCategory Category { get; }
        public abstract Icon Icon { get; }
        public abstract string Caption { get; }
        public abstract DockContent MainInterface { get; }

        public DockPanel DockPanel
        {
            get { return dockPanel; }
            set { dockPanel = value; }
        }

        public static Icon IconFromImage(Image image)
        {
            if (image == null)
                return null;
            using (Bitmap bitmap = new Bitmap(image))
                return Icon.FromHandle(bitmap.GetHicon());
        }
    }

    /// <summary>
    /// A plug-in whose controls (toolbars) the host puts on its main window.
    /// </summary>
    public interface IMainExtension
    {
        Control[] Controls { get; }
    }

    /// <summary>
    /// Runs each change on the thread that owns the control.
    /// </summary>
    public static class ThreadSafe
    {
        /// <summary>
        /// A change for a window that is already gone is dropped.
        /// </summary>
        private static void Run(Control control, Action action)
        {
            if (control == null || !control.InvokeRequired)
            {
                action();
                return;
            }
            try
            {
                control.Invoke(action);
            }
            catch (InvalidOperationException) when (control.IsDisposed || !control.IsHandleCreated)
            {
            }
        }

        public static void SetText(TreeNode node, string text)
        {
            Run(node.TreeView, () => node.Text = text);
        }

        public static void ToggleEnabled(Control control, bool enabled)
        {
            Run(control, () => control.Enabled = enabled);
        }

        public static class TreeView
        {
            public static void AddChild(TreeNode parent, TreeNode child)
            {
                Run(parent.TreeView, () => parent.Nodes.Add(child));
            }

            public static void AddNode(System.Windows.Forms.TreeView tree, TreeNode node)
            {
                Run(tree, () => tree.Nodes.Add(node));
            }

            public static void Clear(TreeNode node)
            {
                Run(node.TreeView, () => node.Nodes.Clear());
            }

            public static void BeginUpdate(System.Windows.Forms.TreeView tree)
            {
                Run(tree, () => tree.BeginUpdate());
            }

            public static void EndUpdate(System.Windows.Forms.TreeView tree)
            {
                Run(tree, () => tree.EndUpdate());
            }
        }

        public static class ComboBox
        {
            public static void setSelectedIndex(System.Windows.Forms.ComboBox comboBox, int index)
            {
                Run(comboBox, () => comboBox.SelectedIndex = index);
            }
        }

        public static class ToolStripItem
        {
            public static void SetText(System.Windows.Forms.ToolStripItem item, string text)
            {
                Run(item.Owner, () => item.Text = text);
            }

            public static void SetToolTipText(System.Windows.Forms.ToolStripItem item, string text)
            {
                Run(item.Owner, () => item.ToolTipText = text);
            }
        }
    }

    /// <summary>
    /// Asks for one line of text.
    /// </summary>
    public class InputBox : Form
    {
        private Label labelDescription;
        private TextBox textBoxValue;
        private Button buttonOk;
        private Button buttonCancel;

        public InputBox()
        {
            InitializeComponent();
        }

        public string Description
        {
            get { return labelDescription.Text; }
            set { labelDescription.Text = value; }
        }

        public string Value
        {
            get { return textBoxValue.Text; }
            set { textBoxValue.Text = value; }
        }

        private void InitializeComponent()
        {
            this.labelDescription = new Label();
            this.textBoxValue = new TextBox();
            this.buttonOk = new Button();
            this.buttonCancel = new Button();
            this.SuspendLayout();
            this.labelDescription.Location = new Point(12, 9);
            this.labelDescription.Size = new Size(270, 18);
            this.textBoxValue.Location = new Point(12, 30);
            this.textBoxValue.Name = "textBoxValue";
            this.textBoxValue.Size = new Size(270, 20);
            this.buttonOk.DialogResult = DialogResult.OK;
            this.buttonOk.Location = new Point(126, 60);
            this.buttonOk.Size = new Size(75, 23);
            this.buttonOk.Text = "OK";
            this.buttonCancel.DialogResult = DialogResult.Cancel;
            this.buttonCancel.Location = new Point(207, 60);
            this.buttonCancel.Size = new Size(75, 23);
            this.buttonCancel.Text = "Avbryt";
            this.AcceptButton = this.buttonOk;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new Size(294, 95);
            this.Controls.Add(this.labelDescription);
            this.Controls.Add(this.textBoxValue);
            this.Controls.Add(this.buttonOk);
            this.Controls.Add(this.buttonCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
