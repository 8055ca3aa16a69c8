namespace TreehouseFileInterface
{
    /// <summary>
    /// Exception thrown when document cannot be imported
    /// </summary>
    public class DocumentImportException : System.Exception
    {
        public DocumentImportException(string message) : base(message) { }
    }
}
