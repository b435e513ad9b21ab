namespace Common
{
    /// <summary>
    /// User Access level
    /// </summary>
    public enum Visibility_Read_Write_Level : short
    {
        HMI_DISPLAY = 0,
        BASIC_SERVICE_TOOL,
        ADVANCED_SERVICE_TOOL = 4,
        DATTOOL_DRAVEVIO_USE_ONLY = 7
    };
}
