/*
 * Internal exception type whose constructors pass a message, and optionally a wrapped cause,
 * straight to Exception.
 */
using System;

namespace SqlDebugger.Poc.Extension
{
    internal sealed class ProductLicenseException : Exception
    {
        public ProductLicenseException(string message) : base(message)
        {
            // Empty
        }

        /// <summary>
        /// The wrapped cause stays reachable through InnerException for code that catches this
        /// type.
        /// </summary>
        public ProductLicenseException(string message, Exception innerException) : base(message, innerException)
        {
            // Empty
        }
    }
}
