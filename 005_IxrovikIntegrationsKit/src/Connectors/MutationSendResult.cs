using System;

namespace Ixrovik.Integrations.Kit.Connectors;

/// <summary>The outcome of sending one mutation, identified by <see cref="MutationId"/>.</summary>
public abstract record MutationSendResult<TReceipt>(Guid MutationId) where TReceipt : class
{
    /// <summary>The mutation was answered with <paramref name="Answer"/>; <paramref name="Recovered"/> tells whether
    /// the answer was recovered rather than received directly.</summary>
    public sealed record Answered(Guid MutationId, TReceipt Answer, bool Recovered) : MutationSendResult<TReceipt>(MutationId);

    /// <summary>The mutation was refused.</summary>
    public sealed record Refused(Guid MutationId, ConnectorRefusedException Refusal) : MutationSendResult<TReceipt>(MutationId);

    /// <summary>The mutation was not written.</summary>
    public sealed record NotWritten(Guid MutationId, string Reason) : MutationSendResult<TReceipt>(MutationId);

    /// <summary>The mutation was committed.</summary>
    public sealed record Committed(Guid MutationId, string Reason) : MutationSendResult<TReceipt>(MutationId);

    /// <summary>The mutation's fate is unknown.</summary>
    public sealed record Unknown(Guid MutationId, string Reason) : MutationSendResult<TReceipt>(MutationId);
}
