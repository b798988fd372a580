namespace ElbeTia.Properties
{
    /// <summary>The program's string resources (Resources.resx).</summary>
    [global::System.Diagnostics.DebuggerNonUserCode()]
    [global::System.Runtime.CompilerServices.CompilerGenerated()]
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new global::System.Resources.ResourceManager("ElbeTia.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static global::System.Globalization.CultureInfo Culture { get; set; }

        internal static string ShortcutName => ResourceManager.GetString("ShortcutName", Culture);

        internal static string ShortcutDescription => ResourceManager.GetString("ShortcutDescription", Culture);
    }
}
