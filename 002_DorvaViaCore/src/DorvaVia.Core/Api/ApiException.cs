using System;

namespace DorvaVia.Core.Api
{
    /// <summary>API call failed — network error, HTTP error, or error envelope.</summary>
    public sealed class ApiException : Exception
    {
        /// <summary>
        /// Callers should branch on Code. The message may be server text or a reason phrase.
        /// </summary>
        public ApiException(int status, string code, string message) : base(message)
        {
            Status = status;
            Code = code;
        }

        /// <summary>HTTP status code, or 0 for network-level errors.</summary>
        public int Status { get; }

        /// <summary>Stable error code (from the envelope or derived by status).</summary>
        public string Code { get; }
    }
}
