/*
 * Accepts a pattern only when a recursive-descent parser finds it inside a narrow syntax subset
 * and the .NET Regex constructor also accepts it. Anything outside the subset is refused rather
 * than compared. Disjunction, Alternative, Term and Atom call one another over one forward-moving
 * cursor. Each reports through a complex flag whether its text holds alternation or a quantifier,
 * which lets Term refuse a quantified group whose body is complex or empty.
 */
using System.Text.RegularExpressions;

namespace Ixrovik.Contentful.Mapping;

/// <summary>
/// Decides whether a Contentful validation regexp has exactly the same accepted language in the
/// CLR and JavaScript regular expression dialects. The decision is language-only.
/// </summary>
public static class ContentfulPatternEquivalence
{
    /// <summary>
    /// Number fails as soon as its running value passes this, so {1000} is accepted, {1001} is
    /// refused, and the accumulator cannot overflow.
    /// </summary>
    private const int MaximumRepeat = 1_000;

    public static bool IsEquivalent(string? pattern, string? flags)
    {
        // Any non-empty flags string makes the answer false, as does a null or empty pattern.
        if (string.IsNullOrEmpty(pattern) || !string.IsNullOrEmpty(flags))
        {
            return false;
        }
        var parser = new Parser(pattern);
        if (!parser.ParseAll())
        {
            return false;
        }
        try
        {
            // Construction alone checks that the CLR dialect parses the pattern; the instance is
            // discarded, and a parse error surfaces as ArgumentException.
            _ = new Regex(pattern, RegexOptions.None, TimeSpan.FromSeconds(1));
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private sealed class Parser
    {
        private readonly string pattern;
        private int _position;

        public Parser(string pattern)
        {
            this.pattern = pattern;
        }

        public bool ParseAll()
        {
            // Disjunction stops at an unmatched ')', so requiring the cursor at the end refuses
            // "a)", where parsing stops at index 1 of 2.
            return Disjunction(out _) && _position == pattern.Length;
        }

        private bool AtEnd => _position >= pattern.Length;
        /// <summary>
        /// Throws past the end; each caller checks AtEnd first or is reached only while a character
        /// remains.
        /// </summary>
        private char Current => pattern[_position];

        private bool Disjunction(out bool complex)
        {
            complex = false;
            if (!Alternative(out var child))
            {
                return false;
            }
            // Only the first alternative's flag is merged, because any '|' sets complex anyway:
            // "a|b" reports true, "ab" false.
            complex |= child;
            while (!AtEnd && Current == '|')
            {
                complex = true;
                _position++;
                if (!Alternative(out child))
                {
                    return false;
                }
            }
            return true;
        }

        private bool Alternative(out bool complex)
        {
            complex = false;
            // Stops before '|' or ')' without consuming it; an empty alternative, as in "a|", is
            // accepted.
            while (!AtEnd && Current is not '|' and not ')')
            {
                if (!Term(out var child))
                {
                    return false;
                }
                complex |= child;
            }
            return true;
        }

        private bool Term(out bool complex)
        {
            complex = false;
            // The start anchor is a term of its own and cannot be quantified: "^a" passes, "^*"
            // fails.
            if (Current == '^')
            {
                _position++;
                return !IsQuantifierStart();
            }
            // A lookahead's body complexity is passed up, and no quantifier may follow its closing
            // parenthesis.
            if (Current == '(' && Peek(1) == '?' && (Peek(2) == '=' || Peek(2) == '!'))
            {
                _position += 3;
                if (!Disjunction(out var childComplex) || AtEnd || Current != ')')
                {
                    return false;
                }
                _position++;
                complex = childComplex;
                return !IsQuantifierStart();
            }
            if (!Atom(out var atomComplex, out var isGroup, out var isEmptyGroup))
            {
                return false;
            }
            complex = atomComplex;
            if (!IsQuantifierStart())
            {
                return true;
            }
            // A group may be quantified only when its body is simple and non-empty: "(ab)*"
            // passes, while "(a+)*", "(a|b)+" and "()*" fail.
            if (isGroup && (atomComplex || isEmptyGroup))
            {
                return false;
            }
            if (!Quantifier())
            {
                return false;
            }
            // A quantified term counts as complex, so a group containing it cannot be quantified
            // again.
            complex = true;
            return true;
        }

        private bool Atom(out bool complex, out bool isGroup, out bool isEmptyGroup)
        {
            complex = false;
            isGroup = false;
            isEmptyGroup = false;
            switch (Current)
            {
                case '(':
                    _position++;
                    if (!AtEnd && Current == '?')
                    {
                        // Only the non-capturing "(?:" form passes; other "(?" constructs such as
                        // lookbehind are refused.
                        if (Peek(1) != ':')
                        {
                            return false;
                        }
                        _position += 2;
                    }
                    var bodyStart = _position;
                    if (!Disjunction(out complex) || AtEnd || Current != ')')
                    {
                        return false;
                    }
                    isGroup = true;
                    // A cursor that did not move over the body marks "()" or "(?:)" as empty.
                    isEmptyGroup = _position == bodyStart;
                    _position++;
                    return true;
                case '[':
                    return CharacterClass();
                case '\\':
                    _position++;
                    return !AtEnd && AtomEscape(out _);
                // These unescaped syntax characters are refused as literals, including the end
                // anchor '$'.
                case '$' or ')' or '*' or '+' or '.' or '?' or ']' or '{' or '|' or '}':
                    return false;
                default:
                    if (char.IsControl(Current))
                    {
                        return false;
                    }
                    _position++;
                    return true;
            }
        }

        private bool IsQuantifierStart()
        {
            return !AtEnd && (Current is '*' or '+' or '?' or '{');
        }

        private bool Quantifier()
        {
            switch (Current)
            {
                case '*' or '+' or '?':
                    _position++;
                    break;
                case '{':
                    _position++;
                    // Accepts {n}, {n,} and {n,m}; "{,3}" and "{3,2}" are refused, and {n,} is
                    // stored with an unbounded maximum.
                    if (!Number(out var minimum))
                    {
                        return false;
                    }
                    var maximum = minimum;
                    if (!AtEnd && Current == ',')
                    {
                        _position++;
                        if (!AtEnd && Current == '}')
                        {
                            maximum = int.MaxValue;
                        }
                        else if (!Number(out maximum))
                        {
                            return false;
                        }
                    }
                    if (AtEnd || Current != '}' || maximum < minimum)
                    {
                        return false;
                    }
                    _position++;
                    break;
            }
            // An optional lazy '?' is consumed, then any further quantifier is refused: "a*?"
            // passes, while "a**" and "a{2}{3}" fail.
            if (!AtEnd && Current == '?')
            {
                _position++;
            }
            return !IsQuantifierStart();
        }

        private bool Number(out int value)
        {
            value = 0;
            var start = _position;
            while (!AtEnd && Current is >= '0' and <= '9')
            {
                value = (value * 10) + (Current - '0');
                if (value > MaximumRepeat)
                {
                    return false;
                }
                _position++;
            }
            return _position > start;
        }

        private bool CharacterClass()
        {
            _position++;
            if (!AtEnd && Current == '^')
            {
                _position++;
            }
            // An empty class, "[]" or "[^]", is refused.
            if (AtEnd || Current == ']')
            {
                return false;
            }
            var first = true;
            while (!AtEnd && Current != ']')
            {
                if (!ClassAtom(out var low, out var lowEscaped))
                {
                    return false;
                }
                // A '-' starts a range only when something other than ']' or the pattern end
                // follows; ranges compare decoded characters, so "[a-z]" passes and "[z-a]" fails.
                if (!AtEnd && Current == '-' && Peek(1) is not ']' and not '\0')
                {
                    _position++;
                    if (!ClassAtom(out var high, out _) || high < low)
                    {
                        return false;
                    }
                    // After a range, another '-' must close the class: "[a-c-]" passes, "[a-c-e]"
                    // fails.
                    if (!AtEnd && Current == '-' && Peek(1) != ']')
                    {
                        return false;
                    }
                }
                else if (low == '-' && !lowEscaped && !first)
                {
                    // A bare '-' read after the first position must be the last item before ']'.
                    if (AtEnd || Current != ']')
                    {
                        return false;
                    }
                }
                first = false;
            }
            // An unterminated class such as "[abc" runs out of input here.
            if (AtEnd)
            {
                return false;
            }
            _position++;
            return true;
        }

        private bool ClassAtom(out char value, out bool escaped)
        {
            value = '\0';
            escaped = false;
            if (AtEnd)
            {
                return false;
            }
            switch (Current)
            {
                case '[' or '\r' or '\n':
                    return false;
                case '\\':
                    escaped = true;
                    _position++;
                    // Escapes are decoded so that escaped characters can bound a range.
                    return !AtEnd && AtomEscape(out value);
                default:
                    if (char.IsControl(Current))
                    {
                        return false;
                    }
                    value = Current;
                    _position++;
                    return true;
            }
        }

        private bool AtomEscape(out char value)
        {
            value = '\0';
            switch (Current)
            {
                case '$' or '(' or ')' or '*' or '+' or '-' or '.' or '/' or '?' or '[' or '\\' or ']' or '^' or '{' or '|' or '}':
                    value = Current;
                    _position++;
                    return true;
                case 't':
                    value = '\t';
                    _position++;
                    return true;
                case 'n':
                    value = '\n';
                    _position++;
                    return true;
                case 'r':
                    value = '\r';
                    _position++;
                    return true;
                case 'f':
                    value = '\f';
                    _position++;
                    return true;
                case 'v':
                    value = '\v';
                    _position++;
                    return true;
                case 'x':
                    return Hex(2, out value);
                case 'u':
                    return Hex(4, out value);
                // Every other escape is refused, including \d, \w, \s, \b, backreferences and \c
                // controls.
                default:
                    return false;
            }
        }

        private bool Hex(int digits, out char value)
        {
            value = '\0';
            // The cursor sits on 'x' or 'u', so exactly that many characters must follow it; "\x4"
            // at the pattern end is refused.
            if (_position + 1 + digits > pattern.Length)
            {
                return false;
            }
            var text = pattern.Substring(_position + 1, digits);
            if (text.Any(ch => !Uri.IsHexDigit(ch)) || !int.TryParse(text, System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture, out var code))
            {
                return false;
            }
            value = (char)code;
            _position += 1 + digits;
            return true;
        }

        private char Peek(int offset)
        {
            var target = _position + offset;
            // '\0' past the end acts as a sentinel, which lets CharacterClass tell a trailing '-'
            // from a range.
            return target < pattern.Length ? pattern[target] : '\0';
        }
    }
}
