using System;

namespace SoftstarterServiceTool
{
    /// <summary>
    /// A troubleshooting form: it asks for the parameters and the event log to be saved into its
    /// report folder, and saves itself as a draft.
    /// </summary>
    public interface ITroubleShootWindow
    {
        event EventHandler<SaveToFileEventArgs> ParametersBackupEvent;

        event EventHandler<SaveToFileEventArgs> EventlogBackupEvent;

        void Save();
    }
}
