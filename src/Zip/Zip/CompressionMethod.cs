namespace PriviTro.Zip.Zip
{
	/// <summary>
	/// Defines the compression methods of an archive entry.
	/// </summary>
	public enum CompressionMethod
	{
		/// <summary>
		/// Stored without compression.
		/// </summary>
		Stored	= 0,
		/// <summary>
		/// Also known as Deflate
		/// </summary>
		Deflated = 8,
		/// <summary>
		/// Deflate64 (tm)
		/// </summary>
		Deflate64 = 9,
		/// <summary>
		/// Bzip 2
		/// </summary>
		BZip2 = 11,
		/// <summary>
		/// WinZip special for AES encryption.
		/// </summary>
		WinZipAES = 99,
	}
}	
