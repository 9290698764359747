using System;

namespace Ixrovik.Analytics.Clarity
{
    /// <summary>A Clarity Data Export call that was refused or answered with something other than metrics.</summary>
    public class ClarityApiException : Exception
    {
        public ClarityApiException(int statusCode, string message) : base(message) => StatusCode = statusCode;

        public int StatusCode { get; }
    }
}
