/*
 * Pairs an integer value with its display string for an enumeration.
 */
namespace ObsaRia
{
    public struct EnumNameType
    {
        public int value;
        public string enumString;
    }
}
