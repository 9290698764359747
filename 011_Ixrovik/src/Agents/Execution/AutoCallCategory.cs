namespace Ixrovik.Agents.Execution
{
    /// <summary>The way a call may proceed.</summary>
    public enum AutoCallRoute
    {
        /// <summary>The call carries complete, valid arguments and may run.</summary>
        Safe,
        /// <summary>A person decides.</summary>
        Human,
        /// <summary>The call is refused and does not run.</summary>
        Refuse,
        /// <summary>Streamed arguments are not complete yet; wait for the full call.</summary>
        AwaitArguments,
        /// <summary>The separate review must approve.</summary>
        Review
    }

    /// <summary>The kind of tool classification that drives the automatic route.</summary>
    public enum AutoCallCategoryKind
    {
        /// <summary>No special handling; the risk evaluation classifies the call.</summary>
        None,
        /// <summary>Requires a person; never auto-released.</summary>
        HumanOnly,
        /// <summary>Requires the separate-context review before the call can proceed.</summary>
        ReviewRequired
    }

    /// <summary>
    /// A tool's declared auto-approval treatment. The neutral default lives on the
    /// static singleton; a tool states only what moves it to a stricter bucket.
    /// Immutable; the instances are shared.
    /// </summary>
    public sealed class AutoCallCategory
    {
        /// <summary>
        /// Private, so every instance comes from None or from the two factories.
        /// </summary>
        private AutoCallCategory(AutoCallCategoryKind kind, string name, string reason)
        {
            Kind = kind;
            Name = name;
            Reason = reason;
        }

        public AutoCallCategoryKind Kind { get; }

        /// <summary>The human-readable name recorded with the decision; null when there is none.</summary>
        public string Name { get; }

        /// <summary>The reason recorded with the decision; null when there is none.</summary>
        public string Reason { get; }

        /// <summary>The tool may never auto-release authority; a person decides.</summary>
        public static AutoCallCategory HumanOnly(string name, string reason)
            => new AutoCallCategory(AutoCallCategoryKind.HumanOnly, name, reason);

        /// <summary>The tool requires the separate-context review.</summary>
        public static AutoCallCategory ReviewRequired(string name, string reason)
            => new AutoCallCategory(AutoCallCategoryKind.ReviewRequired, name, reason);

        /// <summary>The neutral default: no declared treatment, no reason.</summary>
        public static readonly AutoCallCategory None = new AutoCallCategory(AutoCallCategoryKind.None, null, null);
    }
}
