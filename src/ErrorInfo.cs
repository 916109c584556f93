using System;

namespace PriviTro
{
    /// <summary>
    /// One error notice of the error notification mechanism (see Errors).
    /// </summary>
    public class ErrorInfo
    {
        public enum ErrorCategory
        {
            Error,
            Warning,
        }

        public string Number;
        public Exception Exception;
        public ErrorCategory Category;
        public string Title;
        public string Description;
        public string AdvancedDescription;
        public string Solution;
    }
}
