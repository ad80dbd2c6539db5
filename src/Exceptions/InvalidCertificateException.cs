namespace DocumentSigner.Exceptions
{
    using System;

    /// <summary>
    /// Thrown when the certificate cannot be used for signing.
    /// </summary>
    public class InvalidCertificateException : SigningException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidCertificateException"/> class.
        /// </summary>
        /// <param name="message">Exception message.</param>
        public InvalidCertificateException(string message) : base(message)
        {
        }
    }
}
