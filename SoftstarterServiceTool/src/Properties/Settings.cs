using System;
using System.IO;

namespace SoftstarterServiceTool.Properties
{
    /// <summary>
    /// The folders where the save dialogs open and where troubleshooting reports are written.
    /// </summary>
    internal sealed class Settings
    {
        public static Settings Default { get; } = new Settings();

        public string DefaultFilesSavePath
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments); }
        }

        /// <summary>
        /// Ends in a separator: callers append "Drafts\" to it.
        /// </summary>
        public string TroubleShootReportsPath
        {
            get { return Path.Combine(DefaultFilesSavePath, "Troubleshooting Reports") + Path.DirectorySeparatorChar; }
        }
    }
}
