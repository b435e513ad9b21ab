/*
 * Parameter sub-element names with implicit values from VALUE at 0 to STEP_SIZE at 13, so
 * reordering changes each number.
 */
namespace Common
{
    public enum ParameterSubElementNameId
    {
        VALUE = 0,
        DEFAULT_VALUE,
        DEFAULT_MAX,
        DEFAULT_MIN,
        DEFAULT_STEP,
        FACTORY_VALUE,
        FACTORY_MAX,
        FACTORY_MIN,
        FACTORY_STEP,
        MAX_VALUE,
        MIN_VALUE,
        RANGE_MAX,
        RANGE_MIN,
        STEP_SIZE,
    };
}
