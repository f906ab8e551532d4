/*
 * Event argument types the plugin raises through the host: one carries the newly selected
 * DirectoryEntry, which may be null, and the other carries no data.
 */
using PluginInterface;
using System.DirectoryServices;

namespace Plugin.Remote
{
    public class SelectedDirectoryEntryChangedEvent : PluginEventArgs
    {
        DirectoryEntry newSelection = null;
        public DirectoryEntry NewSelection
        {
            get { return newSelection; }
            set { newSelection = value; }
        }

        public SelectedDirectoryEntryChangedEvent(DirectoryEntry newSelection)
        {
            this.NewSelection = newSelection;
        }
    }

    public class RemoteConnectEvent : PluginEventArgs
    {
        public RemoteConnectEvent()
        {
        }
    }
}
