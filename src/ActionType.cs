/*
 * Action kinds; None is zero, so an unset value means none.
 */
namespace PriviTro
{
    internal enum ActionType
    {
        None = 0, // IPPBX_ACTION_NONE
        Announcement = 1, // IPPBX_ACTION_ANNOUNCEMENT
        Selection = 2, // IPPBX_ACTION_SELECTION
    }
}
