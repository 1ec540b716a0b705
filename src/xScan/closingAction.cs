/*
 * Lists save, delete and cancel actions, numbered from one.
 */
namespace xScan
{
    public enum closingAction
    {
        SAVE = 1,
        DELETE = 2,
        CANCEL = 3,
    }
}
