namespace PriviTro.Zip.Core
{
    /// <summary>
    /// Future version of System.IO.Path may handle this.
    /// </summary>
    public abstract class WindowsPathUtils {
        /// <summary>
        /// The internal constructor stops other assemblies from deriving, and abstract stops
        /// instantiation, so only the static member is usable.
        /// </summary>
        internal WindowsPathUtils()
        {
        }

        /// <summary>
        /// Remove any path root present in the path
        /// </summary>
        /// <param name="path">A <see cref="string"/> containing path information.</param>
        /// <returns>The path with the root removed if it was present; path otherwise.</returns>
        public static string DropPathRoot(string path)
        {
	        string result = path;
            // A null path is returned as null. An empty path is returned unchanged.
            if ( path != null )
            {
                if ( ( path.Length > 0 ) && ( ( path[ 0 ] == '\\' ) || ( path[ 0 ] == '/' ) ) )
                {
                    // UNC name ?
                    if ( ( path.Length > 1 ) && ( ( path[ 1 ] == '\\' ) || ( path[ 1 ] == '/' ) ) )
                    {
                        int index = 2;
                        int elements = 2;

                        // This skips the server and share names. At the first separator elements
                        // drops to 1 and the scan goes on; at the second it reaches 0 and stops.
                        // For "\\srv\share\dir\f" index stops on the separator after "share", so
                        // the result is "dir\f".
                        while ( ( index < path.Length ) && ( ( ( path[ index ] != '\\' ) && ( path[ index ] != '/' ) ) || ( --elements > 0 ) ) ) {
                            index++;
                        }

                        index++;
                        if ( index < path.Length ) {
                            result = path.Substring(index);
                        }
                        else {
                            // Nothing follows the share, so the whole input was root.
                            result = "";
                        }
                    }
                }
                else if ( ( path.Length > 1 ) && ( path[ 1 ] == ':' ) ) {
                    int index = 2;
                    // Drive path
                    if ( path.Length > 2 ) {
                        if ( ( path[ 2 ] == '\\' ) || ( path[ 2 ] == '/' ) ) {
                            index = 3;
                        }
                    }
                    // "C:\dir" loses three characters and "C:dir" loses two, giving "dir" in both
                    // cases.
                    result = result.Remove(0, index);
                }
            }
            return result;
        }
    }
}
