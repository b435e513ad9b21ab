namespace Common
{
    /// <summary>
    /// Implicit values 0 to 4; reordering members changes the number each list maps to.
    /// </summary>
    public enum LangDescriptionList
    {
        PARAMETER_LIST,
        EVENT_LIST,
        UNIT_LIST,
        CATEGORY_LIST,
        SUPPORTED_LANGUAGE
    }
}
