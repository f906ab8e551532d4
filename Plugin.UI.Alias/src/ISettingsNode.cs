using System;
using System.Windows.Forms;

namespace Plugin.UI.Alias
{
    /// <summary>
    /// What the tags of the connection manager's tree nodes implement: the object shown in the
    /// property grid, the node that shows it, and the extended information loaded on demand.
    /// </summary>
    public interface ISettingsNode : ICloneable
    {
        object SettingsObject { get; }

        TreeNode Node { get; set; }

        void RefreshNodeText();

        void LoadExtendedInfo();
    }
}
