using System.IO;
using System.Reflection;

namespace CylaLia.Tools
{
    /// The service's folders beside its executable: Workflows (per platform and screen size), BusinessObjects, Data.
    public static class FileTools
    {
        public static string GetApplicationDirectory() => Path.GetDirectoryName((Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location);

        public static string GetBusinessObjectsFolder() => Path.Combine(GetApplicationDirectory(), "BusinessObjects");

        public static string DataFolder => Path.Combine(GetApplicationDirectory(), "Data");
        public static string DraftDataFolder => Path.Combine(DataFolder, "Drafts");
        public static string DraftWorkingFolder => Path.Combine(DraftDataFolder, "Working");

        /// The client builds kept beside the service, per platform.
        public static string GetAndroidBuildsDirectory() => Path.Combine(GetApplicationDirectory(), "Builds", "Android");
        public static string GetDesktopBuildsDirectory() => Path.Combine(GetApplicationDirectory(), "Builds", "Desktop");
        public static string GetWinCEBuildsDirectory() => Path.Combine(GetApplicationDirectory(), "Builds", "WinCE");

        /// The image (png) of that id in the Images folder.
        public static string GetImagePath(string id, string extension = "png") => Path.Combine(GetApplicationDirectory(), "Images", id + "." + extension);

        public static string GetFileAsBase64(string path) => System.Convert.ToBase64String(File.ReadAllBytes(path));

        public static string GetWorkflowFolder() => Path.Combine(GetApplicationDirectory(), "Workflows");

        /// The standard and the generic starter workflows are in the Workflows folder itself.
        public static string GetWorkflowFolder(Documents.Enums.WorkflowFolder folder, Documents.Enums.WorkFlowType type) => GetWorkflowFolder();

        public static string GetWorkflowFolder(Documents.Enums.WorkFlowType type, Documents.Enums.WorkflowSurface surface) => GetWorkflowFolder();

        /// A transaction's workflows are in the Workflows folder itself (platform as in the size form).
        public static string GetWorkflowFolder(Documents.TransactionWMS transaction, Documents.TransactionWMSType type, string platform) => GetWorkflowFolder(0, 0, platform);

        public static string GetWorkflowFolder(int width, int height) => GetWorkflowFolder(width, height, "");

        /// The most specific existing folder of Workflows/{platform}/{width}x{height}, Workflows/{platform}, Workflows.
        public static string GetWorkflowFolder(int width, int height, string platform)
        {
            var root = GetWorkflowFolder();
            if (string.IsNullOrEmpty(platform)) return root;
            var platformFolder = Path.Combine(root, platform);
            var sized = Path.Combine(platformFolder, width + "x" + height);
            return width > 0 && height > 0 && Directory.Exists(sized) ? sized : Directory.Exists(platformFolder) ? platformFolder : root;
        }
    }
}
