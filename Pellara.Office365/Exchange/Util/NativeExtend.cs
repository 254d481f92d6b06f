namespace Pellara.Office365.Exchange.Util
{
    /// <summary>
    /// Paths in the form the file functions of IOEx give them back, so that a path built by the callers
    /// can be compared with (or cut by the length of) one that IOEx returned.
    /// </summary>
    public static class NativeExtend
    {
        /// <summary>
        /// The path as IOEx writes it on this machine. isConvertDir asks for the long path form (\\?\) on Windows;
        /// paths need no such form here, so only the directory separators change.
        /// </summary>
        public static string ConvertDirectoryPath(string path, bool isConvertDir)
        {
            return IOEx.ToLocalPath(path);
        }
    }
}
