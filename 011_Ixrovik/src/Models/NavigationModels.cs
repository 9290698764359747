/*
 * Small payload types: one carries a wizard id, and one is an insert-option action made of a Type
 * string plus untyped Data.
 */
using Ixrovik.Operations;

namespace Ixrovik.Models
{
    [PreserveNames]
    public class WizardActionData
    {
        public string WizardId { get; set; }
    }

    [PreserveNames]
    public class InsertOptionAction
    {
        public string Type { get; set; }
        /// <summary>
        /// Typed object, so Data is written in whatever shape its runtime value has.
        /// </summary>
        public object Data { get; set; }
    }
}
