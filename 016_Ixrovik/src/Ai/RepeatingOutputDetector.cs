using System;
using System.Collections.Generic;
using System.Text;

namespace Ixrovik.Ai
{
    /// <summary>
    /// A model that falls into a repetition loop produces one unit of text
    /// forever - the symptom is thousands of identical stanzas, or one reworded
    /// argument restated until the output ceiling. Nothing upstream stops it:
    /// the adapters see a valid request and keep asking for more, so a single
    /// confused turn can consume an entire run's token budget and then fail the
    /// run on the way out.
    ///
    /// The detector is deliberately conservative about what it treats as a
    /// unit. A real answer repeats ordinary words and phrases all the time, so
    /// only long, densely repeated sequences count: at least
    /// <see cref="MinRepeats"/> consecutive copies of one unit spanning at least
    /// <see cref="MinRepeatedLength"/> characters. Short verbatim excerpts -
    /// quotations, tables, repeated headings - stay well below both thresholds
    /// and are never cut.
    /// </summary>
    public static class RepeatingOutputDetector
    {
        public const string ErrorCode = "repeating_output";

        /// <summary>
        /// A repetition shorter than this may be legitimate prose, so the run
        /// of repeats is allowed to build up before it is judged.
        /// </summary>
        public const int MinRepeatedLength = 4096;

        /// <summary>
        /// Consecutive copies of one unit. Even a pathological rewording loop
        /// produces many more than this; a document with a repeating header
        /// produces a handful.
        /// </summary>
        public const int MinRepeats = 64;

        /// <summary>
        /// Longest sequence treated as a unit. A unit longer than this is one
        /// long sentence, not a loop, and scanning for it is quadratic.
        /// </summary>
        public const int MaxUnitLength = 256;

        public static string CreateError()
        {
            return $"{ErrorCode}: The model kept repeating the same text, so its response was stopped.";
        }

        public static bool IsError( string error )
        {
            return error != null
                && error.StartsWith( ErrorCode + ":", StringComparison.OrdinalIgnoreCase );
        }

        /// <summary>
        /// Returns the length of the repeated unit at the end of <paramref name="text"/>,
        /// or 0 when the tail is not a repetition loop.
        /// </summary>
        public static int FindRepeatedUnitLength( string? text )
        {
            return text == null
                ? 0
                : FindRepeatedUnitLength( text.Length, index => text[index] );
        }

        /// <summary>
        /// Same as <see cref="FindRepeatedUnitLength(string?)"/> but reads the
        /// accumulated output in place, so callers can check a growing buffer
        /// without copying it first.
        /// </summary>
        public static int FindRepeatedUnitLength( System.Text.StringBuilder? text )
        {
            return text == null
                ? 0
                : FindRepeatedUnitLength( text.Length, index => text[index] );
        }

        /// <summary>
        /// Worst case is MaxUnitLength passes, each comparing up to 16384 chars (256 * 64).
        /// </summary>
        private static int FindRepeatedUnitLength( int length, Func<int, char> charAt )
        {
            // Units are tried shortest first, so the smallest period is reported. A loop of "ab"
            // returns 2, not 4.
            for( int unit = 1; unit <= MaxUnitLength; unit++ )
            {
                // At least 4096 chars and at least 64 copies must match. A 100-char unit needs
                // 6400 chars.
                int required = Math.Max( MinRepeatedLength, unit * MinRepeats );
                // One extra unit is needed before the compared span because each char is compared
                // with the char one unit earlier. Since required never shrinks as unit grows,
                // every longer unit would also be too short, so returning 0 here is final.
                if( length < required + unit )
                {
                    return 0;
                }

                // Walk off the last character rather than slicing a copy of
                // the tail: detection runs over output that can be thousands of
                // repeats long, and this is asked on every stream batch, so it
                // must confirm a loop without materializing anything.
                bool repeated = true;
                for( int i = 1; i <= required; i++ )
                {
                    int index = length - i;
                    // Equality of text[i] and text[i - unit] across the whole span means the tail
                    // is periodic with this unit.
                    if( charAt( index ) != charAt( index - unit ) )
                    {
                        repeated = false;
                        break;
                    }
                }

                if( repeated )
                {
                    return unit;
                }
            }

            return 0;
        }
    }

    /// <summary>
    /// Per-request throttle around <see cref="RepeatingOutputDetector"/>.
    ///
    /// The detector confirms a loop by comparing tails and never allocates, but
    /// adapters still hand it a full string copy of the output on every stream
    /// or split - growing, once per batch, with the output it is inspecting. A
    /// loop only has to cross the minimum length to be confirmable, so nothing
    /// is lost by holding the check until that much fresh text has arrived.
    ///
    /// One instance serves every generation a request makes. Continuation and
    /// published nudge sub-generations are separate output streams: without a
    /// per-stream key, a second stream inheriting the first's checked length
    /// would be measured against a mark it never reached and be silenced.
    /// </summary>
    public sealed class RepeatingOutputGuard
    {
        /// <summary>
        /// New text required between checks.
        /// </summary>
        public const int CheckInterval = 256;

        /// <param name="unitLength">The repeated unit when a loop is detected.</param>
        /// <returns>True when <paramref name="text"/> ends in a repetition loop.</returns>
        public bool IsRepeating( string key, string? text, out int unitLength )
        {
            // Null text returns false without touching the per-key state.
            unitLength = text != null && ShouldCheck( key, text.Length )
                ? RepeatingOutputDetector.FindRepeatedUnitLength( text )
                : 0;
            return unitLength > 0;
        }

        /// <summary>
        /// Same as <see cref="IsRepeating(string,string?,out int)"/> but reads
        /// the accumulated output in place with no per-batch allocation.
        /// </summary>
        public bool IsRepeating( string key, System.Text.StringBuilder? text, out int unitLength )
        {
            unitLength = text != null && ShouldCheck( key, text.Length )
                ? RepeatingOutputDetector.FindRepeatedUnitLength( text )
                : 0;
            return unitLength > 0;
        }

        private bool ShouldCheck( string key, int length )
        {
            // Below the minimum no loop can be confirmed, and nothing is recorded for the key.
            if( length < RepeatingOutputDetector.MinRepeatedLength )
            {
                return false;
            }

            // An unseen key reads as 0, so the first check happens once 4096 chars exist.
            _checkedLengths.TryGetValue( key, out int checkedLength );
            if( length - checkedLength < CheckInterval )
            {
                return false;
            }

            // The length is recorded only when a check runs, so the next check waits for 256 more
            // chars.
            _checkedLengths[key] = length;
            return true;
        }

        // Serial by structure: every caller reads and writes within a single
        // generation's stream handling and moves on before the next begins, so
        // the map never outlives one in-flight request on one instance.
        private readonly Dictionary<string, int> _checkedLengths =
            new Dictionary<string, int>( StringComparer.Ordinal );
    }
}
