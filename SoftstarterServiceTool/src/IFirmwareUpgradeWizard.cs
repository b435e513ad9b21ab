using System;

namespace SoftstarterServiceTool
{
    /// <summary>
    /// A firmware upgrade wizard of either family: it asks for the parameters to be backed up
    /// before it upgrades the unit.
    /// </summary>
    public interface IFirmwareUpgradeWizard
    {
        event EventHandler<SaveToFileEventArgs> ParametersBackupEvent;
    }
}
