/*
 * Log-off modes stored as int, valued zero to seven; DoNotLogOff is zero, the default.
 */
namespace PriviTro
{
    internal enum AutoLogOffModes : int
    {
        DoNotLogOff = 0,
        LogOffOnTimeOut = 1,
        LogOffOn1TimeOuts = 2,
        LogOffOn2TimeOuts = 3,
        LogOffOn3TimeOuts = 4,
        LogOffOn4TimeOuts = 5,
        LogOffOn5TimeOuts = 6,
        LogOffOnNotLoggedIn = 7
    }
}
