using System;

namespace NeuroTrac
{
    /// <summary>The database could not be opened; IsPasswordRelated tells whether its key did not fit.</summary>
    public class DatabaseKeyMismatchException : Exception
    {
        public DatabaseKeyMismatchException(string message, bool isPasswordRelated, Exception innerException)
            : base(message, innerException)
        {
            IsPasswordRelated = isPasswordRelated;
        }

        public bool IsPasswordRelated { get; }
    }
}
