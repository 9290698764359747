/*
 * An InvalidOperationException subtype, so callers can catch refused content-create targets on
 * their own.
 */
using System;

namespace Ixrovik.Operations
{
    public sealed class ContentCreateTargetRefusedException : InvalidOperationException
    {
        public ContentCreateTargetRefusedException(string message)
            : base(message)
        {
        }
    }
}
