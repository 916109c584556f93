namespace PriviTro.Zip.Zip
{
	/// <summary>
	/// Determines whether Zip64 extensions are used when creating Zip files.
	/// </summary>
	public enum UseZip64 {
		/// <summary>
		/// Zip64 will not be used.  Archive sizing is limited to 4GB and file counts to 65535
		/// Attempts to create larger archives will fail with an exception.
		/// </summary>
		Off,
		/// <summary>
		/// Zip64 extensions will be forced on and will be used even when not needed.
		/// </summary>
		On,
		/// <summary>
		/// Zip64 extensions will be used as required by the size of archive to be created.
		/// </summary>
		Dynamic,
	}
}
