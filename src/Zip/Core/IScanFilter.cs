namespace PriviTro.Zip.Core
{
    /// <summary>
    /// Scanning filters support.
    /// </summary>
    /// Directory scanning methods
    public interface IScanFilter
    {
        /// <summary>
        /// Test a name to determine if it matches the filter.
        /// </summary>
        /// <param name="name">The name to test.</param>
        /// <returns>True if the name is matched, false if it is not matched.</returns>
        bool IsMatch(string name);
    }

    /// <summary>
    /// An interface to allow renaming of filenames/entries.
    /// </summary>
    public interface INameTransform
    {
        /// <summary>
        /// Have a filename/directory name transformed.
        /// </summary>
        /// <param name="name">The name to transform.</param>
        /// <returns>Returns the transformed file name.</returns>
        string TransformFile(string name);

        /// <summary>
        /// Transform a directory name to an entry name.
        /// </summary>
        /// <param name="name">The directory name to transform.</param>
        /// <returns>Returns the transformed file name.</returns>
        /// Allow custom renaming of entries
        string TransformDirectory(string name);
    }
}
