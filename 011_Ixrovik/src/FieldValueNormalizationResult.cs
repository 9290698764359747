/*
 * Holds the outcome of normalizing a field value, built through four factories: success with a
 * value, failure with an error message, or a deferral.
 */
namespace Ixrovik
{
    /// <summary>
    /// Represents the result of field value normalization/validation.
    /// </summary>
    public class FieldValueNormalizationResult
    {
        public bool Success { get; set; }
        public bool DeferUntilComplete { get; set; }
        public string NormalizedValue { get; set; }
        public string Error { get; set; }

        /// <summary>
        /// PassThrough and SuccessResult set identical properties, so results from the two cannot
        /// be told apart.
        /// </summary>
        public static FieldValueNormalizationResult PassThrough(string value) =>
            new()
            {
                Success = true,
                NormalizedValue = value
            };

        public static FieldValueNormalizationResult SuccessResult(string value) =>
            new()
            {
                Success = true,
                NormalizedValue = value
            };

        public static FieldValueNormalizationResult ErrorResult(string error) =>
            new()
            {
                Success = false,
                Error = error
            };

        /// <summary>
        /// A deferral counts as success but carries no value, so NormalizedValue is null whenever
        /// DeferUntilComplete is true.
        /// </summary>
        public static FieldValueNormalizationResult Defer() =>
            new()
            {
                Success = true,
                DeferUntilComplete = true
            };
    }
}
