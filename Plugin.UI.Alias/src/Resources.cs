namespace Plugin.UI.Alias
{
    /// <summary>
    /// The plug-in's images (Resources.resx), read through a ComponentResourceManager.
    /// </summary>
    internal class Resources
    {
    }
}
