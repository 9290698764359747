/*
 * Possible answers to whether a person may author through a projection store.
 */
using Ixrovik.Content.Contracts;

namespace Ixrovik.Extensions.Attribution;

public enum ProjectionAuthoringStatus { Allowed, NotConnected, NotGranted, CannotAuthor }
