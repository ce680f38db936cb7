// Thrown when a file (attachment content, preview or form PDF) cannot be had from the server.
using System;

namespace Dalrenix.Mobile.Xam.Services
{
    public class AttachmentException : Exception
    {
        /// <summary>
        /// The message is meant for the user; a network failure is kept as InnerException.
        /// </summary>
        public AttachmentException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }
}
