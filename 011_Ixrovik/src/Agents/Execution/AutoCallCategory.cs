namespace Ixrovik.Agents.Execution
{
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
