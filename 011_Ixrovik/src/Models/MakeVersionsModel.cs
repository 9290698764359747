/*
 * Result of creating item versions in bulk. Each item and language pair lands either in Created,
 * with the version number it received, or in Skipped, with an error text. Both lists are null
 * unless the producer sets them.
 */
using System.Collections.Generic;

namespace Ixrovik.Models
{
    [PreserveNames]
    public class BatchCreateVersionResponse
    {
        public List<BatchVersionResult> Created { get; set; }
        public List<BatchVersionError> Skipped { get; set; }
    }

    [PreserveNames]
    public class BatchVersionResult
    {
        public string ItemId { get; set; } = null!;
        public string Language { get; set; } = null!;
        public int Version { get; set; }
    }

    [PreserveNames]
    public class BatchVersionError
    {
        public string ItemId { get; set; } = null!;
        public string Language { get; set; } = null!;
        public string Error { get; set; } = null!;
    }

}
