/*
 * Carries a component move's ids plus their previous positions and conditional placeholder on top
 * of an insert operation.
 */
using System;
using System.Collections.Generic;
using Ixrovik.Content;

namespace Ixrovik.Operations
{
    public class MoveComponentsOperation : ComponentInsertOperation
    {
        public List<String> PreviousComponentPositions { get; set; }
        public String PreviousConditionalPlaceholder { get; set; }
        public int? PreviousConditionalPlaceholderIndex { get; set; }
        public List<String> ComponentIds { get; set; }
    }
}
