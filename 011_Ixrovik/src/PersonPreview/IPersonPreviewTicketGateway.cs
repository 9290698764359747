namespace Ixrovik.PersonPreview;

/// <summary>
/// Mints preview codes for a signed-in person, swaps them for tickets, serves the preview gateway
/// under a ticket, and revokes a person's or an edit session's tickets.
/// </summary>
public interface IPersonPreviewTicketGateway
{
    Task<PreviewMintResult> MintAsync(PreviewMintRequest request, CancellationToken cancellationToken);

    Task<PreviewRedeemResult> RedeemAsync(string code, Func<string, string?> header, string? sourceAddress, CancellationToken cancellationToken);

    Task<PreviewGatewayOutcome> ServeGatewayAsync(PreviewGatewayRequest request, CancellationToken cancellationToken);

    /// <summary>Null for an unknown code and for another person's code alike.</summary>
    Task<PreviewOutcomeView?> OutcomeAsync(Guid codeId, Guid subjectId, CancellationToken cancellationToken);

    Task<int> RevokePersonAsync(Guid subjectId, string reason, CancellationToken cancellationToken);

    Task<int> RevokeEditSessionAsync(Guid editSessionId, CancellationToken cancellationToken);
}
