using System;

namespace PriviTro
{
    /// <summary>
    /// State of one user as read from VelvodexWare, with the time it was read.
    /// </summary>
    public class UserInfo
    {
        public IpPbxSrv.UserState State;
        public DateTime Updated;
        public string Number;
    }
}
