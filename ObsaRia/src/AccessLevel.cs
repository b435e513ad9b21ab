namespace ObsaRia
{
    /// <summary>
    /// Access levels of a PSTX unit, as its system message reports them in access_level.
    /// </summary>
    public enum AccessLevel
    {
        OBSERVER,
        OPERATOR,
        ENGINEER
    }
}
