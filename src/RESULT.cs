/*
 * Result codes as int; Created is zero, so zero does not mean OK.
 */
namespace PriviTro
{
    public enum RESULT : int
	{
        Created = 0,
        AlreadyExists = 1,
        NotCreated = 2,
        OK = 3,
        NotOK = 4,
        SizeExceeded = 5,
        NotAllowed = 6,
        NotSuccessful = 7,
        NotFound = 8,
        QueueClosed = 9,
	}
}
