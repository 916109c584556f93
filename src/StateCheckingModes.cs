/*
 * Modes numbered implicitly from zero, so inserting a member shifts later values.
 */
namespace PriviTro
{
    internal enum StateCheckingModes
    {
        Strict,
        Device,
        Always,
        Remote1,
        Remote2,
        Remote3,
        Remote4,
        Remote5,
        Remote6,
        Remote7,
        Remote8,
        Remote9,
        Pickup,
        Unknown
    }
}
