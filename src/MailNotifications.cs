/*
 * Mail notification kinds numbered zero to seven; None is zero, the default.
 */
namespace PriviTro
{
    internal enum MailNotifications
    {
        None = 0,
        Disconnect = 1,
        NotConnected = 2,
        LoggedOff = 3,
        Closed = 4,
        Callback = 5,
        AutoLogOff = 6,
        Error = 7
    }
}
