using System.Resources;

namespace CymeVia.Resources
{
    /// <summary>
    /// The launchpad's display strings, read from UIStrings.resx by the current UI culture.
    /// </summary>
    public class UIStrings
    {
        private static readonly ResourceManager resourceMan = new ResourceManager("CymeVia.Resources.UIStrings", typeof(UIStrings).Assembly);

        public static string Name => resourceMan.GetString("Name");
        public static string Type => resourceMan.GetString("Type");
        public static string Description => resourceMan.GetString("Description");
        public static string Status => resourceMan.GetString("Status");
        public static string PolicyOperationMode => resourceMan.GetString("PolicyOperationMode");
        public static string LastRun => resourceMan.GetString("LastRun");
        public static string Favorites => resourceMan.GetString("Favorites");
        public static string Required => resourceMan.GetString("Required");
        public static string Recommended => resourceMan.GetString("Recommended");
        public static string Optional => resourceMan.GetString("Optional");
        public static string Complete => resourceMan.GetString("Complete");
        public static string Working => resourceMan.GetString("Working");
        public static string Failed => resourceMan.GetString("Failed");
        public static string Stopped => resourceMan.GetString("Stopped");
        public static string Deferred => resourceMan.GetString("Deferred");
        public static string Package => resourceMan.GetString("Package");
        public static string Doc => resourceMan.GetString("Doc");
        public static string Link => resourceMan.GetString("Link");
        public static string AV => resourceMan.GetString("AV");
        public static string ChangeSettings => resourceMan.GetString("ChangeSettings");
        public static string Installer => resourceMan.GetString("Installer");
        public static string Patch => resourceMan.GetString("Patch");
        public static string Reboot => resourceMan.GetString("Reboot");
        public static string Install => resourceMan.GetString("Install");
        public static string Execute => resourceMan.GetString("Execute");
        public static string Open => resourceMan.GetString("Open");
        public static string Launch => resourceMan.GetString("Launch");
        public static string DownloadStatus => resourceMan.GetString("DownloadStatus");
        public static string Installing => resourceMan.GetString("Installing");
        public static string SuccessfullyInstalled => resourceMan.GetString("SuccessfullyInstalled");
        public static string Cancelled => resourceMan.GetString("Cancelled");
        public static string UnspecifiedError => resourceMan.GetString("UnspecifiedError");
        public static string StopFailed => resourceMan.GetString("StopFailed");
        public static string DeployPending => resourceMan.GetString("DeployPending");
        public static string ScreenShotFormatter => resourceMan.GetString("ScreenShotFormatter");
        public static string FailedLoadPackages => resourceMan.GetString("FailedLoadPackages");
        public static string Yes => resourceMan.GetString("Yes");
        public static string No => resourceMan.GetString("No");
    }
}
