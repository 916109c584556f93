namespace PriviTro.Zip.Zip
{
    using System.IO;

    /// <summary>
    /// Provides <see cref="Stream"/> objects for updating archives.
    /// </summary>
    public interface IStaticDataSource {
        /// <summary>
        /// Get a <see cref="Stream"/> for use when updating the contents of an archive
        /// </summary>
		Stream GetSource();
	}
	
	/// <summary>
	/// Provides dynamic <see cref="Stream"/> objects for updating archives.
	/// </summary>
	public interface IDynamicDataSource
	{
		/// <summary>
		/// Get a <see cref="Stream"/> for use when updating an entry with the specified name.
		/// </summary>
		/// <param name="entry">The <see cref="ZipEntry"/> that will be updated.</param>
		/// <param name="name">The filename of the entry being updated.</param>
        Stream GetSource(ZipEntry entry, string name);
    }
}
