using System;


namespace DocumentSigner.Exceptions
{
    /// <summary>
    /// Thrown when the document cannot be signed or similar document error.
    /// </summary>
    public class DocumentException : SigningException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DocumentException"/> class.
        /// </summary>
        /// <param name="message">Exception message.</param>
        public DocumentException(string message) : base(message)
        {
        }
    }
}
