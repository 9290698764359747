/*
 * ContentWriteException subtypes for structural writes: one for a mutation whose outcome is
 * unknown, and one for a move that committed but whose resulting item could not be reloaded.
 */
using System;
using Ixrovik.Content;

namespace Ixrovik.Operations
{
    public sealed class StructuralMutationOutcomeUncertainException : ContentWriteException
    {
        public StructuralMutationOutcomeUncertainException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }

    public sealed class StructuralMoveCommittedUnconfirmedException : ContentWriteException
    {
        /// <summary>
        /// The default message warns that the move has already committed and must not be repeated;
        /// the coordinates let a caller refresh the target parent, and item may be null.
        /// </summary>
        public StructuralMoveCommittedUnconfirmedException(
            ContentEditCoordinate coordinate,
            ContentEditCoordinate targetParent,
            ContentItemDescriptor item = null,
            string message = null)
            : base(message ?? "The move committed, but its exact post-write item could not be reloaded. Do not repeat the move; refresh the target parent.")
        {
            Coordinate = coordinate;
            TargetParent = targetParent;
            Item = item;
        }

        public ContentEditCoordinate Coordinate { get; }

        public ContentEditCoordinate TargetParent { get; }

        public ContentItemDescriptor Item { get; }
    }
}
