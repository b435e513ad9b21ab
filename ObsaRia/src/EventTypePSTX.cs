/*
 * Event categories with explicit numeric codes that start at one.
 */
namespace ObsaRia
{
    public enum EventTypePSTX
    {
        Fault = 1,
        Protection = 2,
        Warning = 3,
        Parameter_change = 4,
        State_transition = 5,
    }
}
