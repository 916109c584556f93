/*
 * Device kinds as combinable bit flags, one power-of-two bit each; All is zero, so it sets no bit.
 */
using System;

namespace PriviTro
{
    [Flags]
    internal enum DeviceTypes : int
    {
        All = 0,
        SoftClient = 1,
        PhoneLxxx = 2,
        PhoneSxxx = 4,
        SIPClient = 8,
        Mobile = 16,
        H323Client = 32,
        Conference = 64,
        Gateway = 128,
        SIPGateway = 256,
        Link = 512,
        Fax = 1024,
    }
}
