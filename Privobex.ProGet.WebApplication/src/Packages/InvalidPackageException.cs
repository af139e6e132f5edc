/*
 * Exception for invalid packages, with the standard four constructors of a serializable exception.
 */
using System;
using System.Runtime.Serialization;

namespace Privobex.ProGet.WebApplication.Packages
{
    [Serializable]
    internal class InvalidPackageException : Exception
    {
        public InvalidPackageException()
        {
        }

        public InvalidPackageException(string message)
            : base(message)
        {
        }

        public InvalidPackageException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Rebuilds the exception from serialized data; together with [Serializable], it lets the
        /// base exception state round-trip.
        /// </summary>
        protected InvalidPackageException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
