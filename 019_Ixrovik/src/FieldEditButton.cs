/*
 * Shapes that describe extra buttons offered when editing a field. A button can act as a
 * generator, in which case it carries a list of input parameters, and choice parameters list their
 * selectable options as value/label pairs.
 */
using System;
using System.Collections.Generic;

namespace Ixrovik
{
    public class FieldEditButton
    {
        public string Label { get; set; }
        public string Description { get; set; }
        public string Action { get; set; }
        public string Id { get; set; }
        public string Icon { get; set; }
        public bool IsGenerator { get; set; }
        /// <summary>
        /// Starts as an empty list, so callers can add parameters without a null check unless a
        /// setter assigns null.
        /// </summary>
        public List<GeneratorParameter> Parameters { get; set; } = new List<GeneratorParameter>();
    }

    public class GeneratorParameter
    {
        public string Id { get; set; }
        public string Label { get; set; }
        public string Type { get; set; }
        public bool Required { get; set; }
        public string DefaultValue { get; set; }
        public List<ParameterOption> Options { get; set; } = new List<ParameterOption>();
        
        public int? Rows { get; set; }
        public string Instructions { get; set; }
    }

    public class ParameterOption
    {
        public string Value { get; set; }
        public string Label { get; set; }
    }
}
