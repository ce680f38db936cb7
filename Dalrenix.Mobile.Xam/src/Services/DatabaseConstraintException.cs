/*
 * Defines an exception that carries a message and wraps a causing exception, with no state of its
 * own.
 */
using System;

namespace Dalrenix.Mobile.Xam.Services
{
    public class DatabaseConstraintException : Exception
    {
        /// <summary>
        /// Both arguments go straight to the base Exception constructor, so InnerException holds
        /// the original cause.
        /// </summary>
        public DatabaseConstraintException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
