using System;
using System.Runtime.Serialization;

namespace PriviTro.Zip
{
    namespace Zip
    {
	    /// <summary>
	    /// Represents exception conditions specific to the SharpZipLib zip library
	    /// </summary>
	    /// <remarks>
	    /// These exceptions aim to add more information to underlying system exceptions
	    /// which do not indicate the source of failures that only Zip knows of.
	    /// </remarks>
        [Serializable]
	    public class ZipException : SharpZipBaseException
	    {
		    #region Constructors

		    /// <summary>
		    /// Deserialization constructor
		    /// </summary>
		    /// <param name="info"><see cref="SerializationInfo"/> for this constructor</param>
		    /// <param name="context"><see cref="StreamingContext"/> for this constructor</param>
		    protected ZipException(SerializationInfo info, StreamingContext context) : base(info, context)
		    {
		    }

		    /// <summary>
		    /// Initializes a new instance of the ZipExceptionclass.
		    /// </summary>
		    public ZipException() : base()
		    {
		    }

		    /// <summary>
		    /// Initializes a new instance of the ZipExceptionclass with a specified error message.
		    /// </summary>
		    /// <param name="message">A message describing the exception.</param>
		    public ZipException(string message) : base(message)
		    {
		    }

            /// <summary>
            /// Initializes a new instance of the ZipExceptionclass with a specified error message
            /// and a reference to the inner exception that is the cause of this exception.
            /// </summary>
            /// <param name="message">A message describing the exception.</param>
            /// <param name="exception">The exception that is the cause of the current exception.</param>
            public ZipException(string message, Exception exception) : base(message, exception)
            {
            }
            #endregion
        }
    }
}
