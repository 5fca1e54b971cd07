namespace MynaDataCommon
{
    /// <summary>
    /// Process-wide settings. Every member starts null, so startup must assign them before any code
    /// reads them.
    /// </summary>
    public static class MynaGlobal
    {
        public static string InstallDirectory { get; set; } = null;

        public static string FullExePath { get; set; } = null;

        /// <summary>
        /// contains the path for app data files, like the generated html and calendar cache files.
        /// root directory that contains all mynadata.
        /// </summary>
        public static string AppDataPath { get; set; } = null;

        /// <summary>
        /// log4net instance for the main app
        /// </summary>
        public static log4net.ILog Log { get; set; } = null;
    }
}
