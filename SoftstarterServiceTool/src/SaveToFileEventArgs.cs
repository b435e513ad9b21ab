using System;

namespace SoftstarterServiceTool
{
    /// <summary>
    /// Asks the handler to save to FilePath (a parameter or event-log backup); the handler sets
    /// SaveSuccess when the file was written. With no handler, or a failed save, it stays false.
    /// </summary>
    public class SaveToFileEventArgs : EventArgs
    {
        public SaveToFileEventArgs(string filePath)
        {
            FilePath = filePath;
        }

        public string FilePath { get; private set; }

        public bool SaveSuccess { get; set; }
    }
}
