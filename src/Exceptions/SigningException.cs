using System;


namespace DocumentSigner.Exceptions
{
    /// <summary>
    /// Base exception, all signing exceptions are based on this.
    /// </summary>
    public class SigningException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SigningException"/> class.
        /// </summary>
        /// <param name="message">Exception message.</param>
        public SigningException(string message) : base(message)
        {
        }
    }
}
