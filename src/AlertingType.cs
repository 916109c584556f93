namespace PriviTro
{
    /// <summary>
    /// Alerting Types
    /// </summary>
    internal enum AlertingType
    {
        All = 0,
        FreeOnly = 1,
        /// <summary>
        /// FreeAndBusy has no explicit value, so it takes 2.
        /// </summary>
        FreeAndBusy,
        NoAlerting,
    }
}
