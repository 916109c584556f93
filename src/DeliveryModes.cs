using System;

namespace PriviTro
{
    /// <summary>
    /// Delivery Modes
    /// </summary>
    internal enum DeliveryModes
    {
        /// <summary>
        /// The tens digit selects the family and the ones digit the variant. Simple is zero, so it
        /// is the default value.
        /// </summary>
        Simple = 0, // First one available
        Size = 10, // very old
        SizeAdv1 = 11, // metric
        SizeAdv2 = 12, // Alerting + metric + call delay tolerance
        Time = 21, // very old
        TimeAdv1 = 22, // metric
        TimeAdv2 = 23, // Alerting + metric + call delay tolerance
        Preferred = 30, // overflow
        LongestWaiting = 40, // basic delivery mode ringing all phones
        /// <summary>
        /// The offset from 50 adds 1 for timer, 2 for attended and 4 for novalue. For example,
        /// SequentialAdv7 is 50+4+2+1 = 57.
        /// </summary>
        Sequential = 50, // Basic = 50
        SequentialAdv1 = 51, // timer
        SequentialAdv2 = 52, // attended
        SequentialAdv3 = 53, // attended + timer
        SequentialAdv4 = 54, // novalue
        SequentialAdv5 = 55, // novalue + timer
        SequentialAdv6 = 56, // novalue + attended
        SequentialAdv7 = 57, // novalue + attended + timer
        Rotary = 60, // Basic = 60
        RotaryAdv1 = 61, // timer
        RotaryAdv6 = 66, // novalue
        RotaryAdv7 = 67, // novalue + timer
        Random = 70, // very old
        RandomAdv1 = 71, // metric
        /// <summary>
        /// Custom and Unknown sit outside every family, so range checks by tens digit exclude them.
        /// </summary>
        Custom = 98, // Custom - Delivermodes are implemented on script level
        Unknown = 99, // Queue is closed - unkown deliverymode
    }
}
