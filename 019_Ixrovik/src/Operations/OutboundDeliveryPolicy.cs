namespace Ixrovik.Operations
{
    /// <summary>
    /// Delivery semantics for outbound messages.
    /// </summary>
    public enum OutboundDeliveryPolicy
    {
        /// <summary>
        /// Lossless is 0, so an unset policy field reads as Lossless.
        /// </summary>
        Lossless = 0,
        CoalesceLatest = 1
    }
}
