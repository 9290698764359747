using System;
using System.Collections.Generic;

namespace Ixrovik.Operations
{
    /// <summary>
    /// The outcome of a lock or unlock request, with any refusal and warnings.
    /// </summary>
    public sealed class ItemLockAnswer
    {
        internal ItemLockAnswer(
            bool done,
            string refusal,
            IReadOnlyList<string> warnings = null,
            bool notHeld = false,
            bool suppressesLocalRights = false)
        {
            Done = done;
            Refusal = refusal;
            // Warnings are never null, so callers can enumerate them without a check.
            Warnings = warnings ?? Array.Empty<string>();
            NotHeld = notHeld;
            SuppressesLocalRights = suppressesLocalRights;
        }

        /// <summary>The lock request completed.</summary>
        public bool Done { get; }

        /// <summary>The refusal to return whole, or null when there is none.</summary>
        public string Refusal { get; }

        /// <summary>Warnings returned with the answer.</summary>
        public IReadOnlyList<string> Warnings { get; }

        /// <summary>The unlock found no lock to remove.</summary>
        public bool NotHeld { get; }

        /// <summary>The store refused an unlock by the item's effective access, so local rights do not apply.</summary>
        public bool SuppressesLocalRights { get; }
    }
}
