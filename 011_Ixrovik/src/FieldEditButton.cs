namespace Ixrovik
{
    /// <summary>
    /// Edit button data for field edit mode.
    /// </summary>
    public class FieldEditButton
    {
        public string Label { get; set; }
        public string Description { get; set; }
        public string Action { get; set; }
        public string Id { get; set; }
        public string Icon { get; set; }
        public bool IsGenerator { get; set; }
        /// <summary>
        /// Initialized so callers can add parameters without a null check; empty for non-generator
        /// buttons.
        /// </summary>
        public System.Collections.Generic.List<GeneratorParameter> Parameters { get; set; } = new();
    }

    /// <summary>
    /// Parameter definition for generator buttons.
    /// </summary>
    public class GeneratorParameter
    {
        public string Id { get; set; }
        public string Label { get; set; }
        public string Type { get; set; } // text, multiline, select, generate
        public bool Required { get; set; }
        public string DefaultValue { get; set; }
        /// <summary>
        /// Only meaningful for select-type parameters; empty otherwise.
        /// </summary>
        public System.Collections.Generic.List<ParameterOption> Options { get; set; } = new();
        /// <summary>
        /// Null leaves the row count to the client.
        /// </summary>
        public int? Rows { get; set; }
        public string Instructions { get; set; }
    }

    /// <summary>
    /// Option for select-type parameters.
    /// </summary>
    public class ParameterOption
    {
        public string Value { get; set; }
        public string Label { get; set; }
    }
}
