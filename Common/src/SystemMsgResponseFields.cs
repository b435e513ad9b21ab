/*
 * Each member is a distinct power of two, so several can be combined with bitwise OR and tested
 * with AND.
 */
namespace Common
{
    public enum SystemMsgResponseFields
    {
        NONE = 0,
        UNREAD_EVENT = 1,
        PARAMETER_HAS_CHANGED = 2,
        ACCESS_LEVEL_CHANGED = 4,
        USER_LEVEL = 8,
        ADVANCED_LEVEL = 16,
        SERVICE_LEVEL = 32,
        IsSystemBusy = 64,
        WARNING = 128
    };
}
