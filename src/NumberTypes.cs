namespace PriviTro
{
    /// <summary>
    /// IPPBX Number Types
    /// </summary>
    internal enum NumberTypes
    {
        /// <summary>
        /// Values are fixed codes starting at User = 0. Renumbering changes their meaning.
        /// </summary>
        User	= 0,
        Group	= 1,
        Remote	= 2,
        External = 3,
    }
}
