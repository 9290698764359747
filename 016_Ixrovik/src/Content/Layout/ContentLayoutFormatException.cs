/*
 * A FormatException for layouts whose only constructor takes a message and an inner exception.
 */
using System;

namespace Ixrovik.Content.Layout
{
    public sealed class ContentLayoutFormatException : FormatException
    {
        public ContentLayoutFormatException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
