using System;

namespace TreehouseFileInterface
{
    /// <summary>
    /// Thrown when an existing document cannot be overwritten during export.
    /// </summary>
    public class DocumentFailedToOverwriteException : Exception
    {
        public DocumentFailedToOverwriteException(string message) : base(message) { }
    }

    /// <summary>
    /// Thrown when the running CAD system is not the version the export needs.
    /// </summary>
    public class OldSolidworksVersionRunningException : Exception
    {
        public OldSolidworksVersionRunningException(string message) : base(message) { }
    }

    /// <summary>
    /// Thrown when an existing document cannot be opened to add references to it.
    /// </summary>
    public class ExistingDocumentFailedToOpenException : Exception
    {
        public ExistingDocumentFailedToOpenException(string message) : base(message) { }
    }

    /// <summary>
    /// Status of an external reference in the arrays returned by the Document Manager.
    /// </summary>
    public enum DocumentOpenExternalReferenceStatus : int
    {
        TotallyResolved = 1
    }
}
