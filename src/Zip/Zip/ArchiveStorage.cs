namespace PriviTro.Zip.Zip
{
    using System.IO;

	/// <summary>
    /// Defines facilities for data storage when updating Zip Archives.
	/// </summary>
	/// 
	/// <remarks>The default is to store all data in memory.</remarks>
    public interface IArchiveStorage
	{
		/// <summary>
		/// Get the <see cref="FileUpdateMode"/> to apply during updates.
		/// </summary>
		FileUpdateMode UpdateMode { get; }

        /// <summary>
        /// Gets a temporary output <see cref="Stream">Stream</see> for performing updates on.
        /// </summary>
        /// <returns>The temporary output stream.</returns>
		Stream GetTemporaryOutput();

		/// <summary>
        /// Converts a temporary <see cref="Stream"/> to its final form.
		/// </summary>
        /// <returns>Returns a <see cref="Stream">stream</see> that can be used to read
        /// the final storage for the archive.</returns>
		Stream ConvertTemporaryToFinal();

		/// <summary>
		/// Make a <see cref="Stream"/> that can be used to read the archive storage.
		/// </summary>
		/// <returns>The created <see cref="Stream"/>.</returns>
		Stream MakeTemporaryCopy(Stream stream);

		/// <summary>
		/// Return a <see cref="Stream"/> suitable for performing direct updates on the original source.
		/// </summary>
		/// <param name="stream">The current stream.</param>
		/// <returns>Returns a <see cref="Stream"/> suitable for direct updating.</returns>
        /// <remarks>If the <paramref name="stream">stream</paramref> is not suitable for
        /// direct update then the stream returned by <see cref="ConvertTemporaryToFinal"/> should be used.</remarks>
        Stream OpenForDirectUpdate(Stream stream);

		/// <summary>
		/// Disposes this instance.
		/// </summary>
		void Dispose();
	}

	/// <summary>
	/// Defines the desired update mode when working with ZipFile storage.
	/// </summary>
    public enum FileUpdateMode {
		/// <summary>
		/// Perform all updates on temporary files ensuring that the original file is saved.
		/// </summary>
        Safe,
		/// <summary>
        /// Update the archive directly, which is faster but less safe.
		/// </summary>
        Direct,
	}
}
