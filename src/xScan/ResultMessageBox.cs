/*
 * Lists message box outcomes, including a do-not-show-again confirmation.
 */
namespace xScan
{
    public enum ResultMessageBox
    {
        OK = 0,
        CANCEL = 1,
        OK_DO_NOT_SHOW_AGAIN = 2,
    }
}
