/*
 * Hook signal states; Unknown is zero, the default for unset fields.
 */
namespace PriviTro
{
    internal enum HookSignaling
    {
        Unknown = 0,
        Finished = 1,
        CustomAction = 2
    }
}
