#nullable disable
namespace Ixrovik.Users;

/// <summary>
/// Collaborative review reports — any account reviews any batch; appropriate for
/// organisations that do not partition review responsibility by work-list.
/// </summary>
public sealed class CollaborativeTranslationBatchVisibilityPolicy :
    ITranslationBatchVisibilityPolicy
{
    /// <summary>
    /// userName is ignored; every caller sees all batches.
    /// </summary>
    public bool CanViewAllBatches(string userName) => true;
}
