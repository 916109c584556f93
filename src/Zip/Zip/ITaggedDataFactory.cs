namespace PriviTro.Zip.Zip
{
    /// <summary>
    /// Defines factory methods for creating new <see cref="ITaggedData"></see> values.
	/// </summary>
    internal interface ITaggedDataFactory
    {
		/// <summary>
		/// Create a tagged data value.
		/// </summary>
		/// <param name="data">The data to use to create tagged instance with.</param>
		/// <param name="offset">The offset within data where the tagged data begins.</param>
        /// <param name="count">number of bytes of data to use.</param>
		/// <returns>Returns the newly created instance or null if it is not recognised</returns>
        ITaggedData Create(short tag, byte[] data, int offset, int count);
	}
	
}
