/*
 * Two-way event classification that separates informational entries from faults.
 */
namespace ObsaRia
{
    public enum EventType
    {
        Information,
        Fault,
    }
}
