using System;

namespace Ixrovik.Integrations.Mounts
{
    /// <summary>
    /// Identifies one mount by the provider that gave it its key and the key itself, written as "provider:key".
    /// </summary>
    public sealed class MountIdentity : IEquatable<MountIdentity>
    {
        /// <summary>
        /// Separates the provider from the key. Neither half may contain it.
        /// </summary>
        public const char Separator = ':';

        public MountIdentity(string provider, MountKey key)
        {
            // The provider is checked here, while the key was already checked when MountKey was
            // built.
            if (!IsProviderName(provider))
            {
                throw new ArgumentException(
                    "A provider name is lower-case letters and digits, starting with a letter: '" + provider + "'.",
                    nameof(provider));
            }

            Provider = provider;
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        /// <summary>Who gave the mount its key. Lower-case ASCII letters and digits, starting with a letter.</summary>
        public string Provider { get; }

        public MountKey Key { get; }

        /// <summary>
        /// The whole identity as text, which <see cref="TryParse"/> reads back.
        /// </summary>
        public string StoreId
        {
            // Unambiguous because neither half may contain the separator; e.g. provider "files"
            // and key "media-1" give "files:media-1".
            get { return Provider + Separator + Key.Value; }
        }

        public static MountIdentity Of(string provider, string mountKey)
        {
            return new MountIdentity(provider, MountKey.Parse(mountKey));
        }

        /// <summary>
        /// Reads a StoreId back to the mount's identity; false when the text is not one.
        /// </summary>
        public static bool TryParse(string storeId, out MountIdentity mount)
        {
            mount = null;
            // Null or empty text is simply not an identity; this method never throws on bad input.
            if (string.IsNullOrEmpty(storeId))
            {
                return false;
            }

            var separator = storeId.IndexOf(Separator);
            // A separator at position zero would mean an empty provider, and no separator means no
            // key.
            if (separator <= 0)
            {
                return false;
            }

            var provider = storeId.Substring(0, separator);
            // Any further colon falls into the key part, where MountKey rejects it.
            if (!IsProviderName(provider) || !MountKey.TryParse(storeId.Substring(separator + 1), out var key))
            {
                return false;
            }

            mount = new MountIdentity(provider, key);
            return true;
        }

        /// <summary>
        /// Whether the text is a provider name: lower-case letters and digits, starting with a letter.
        /// </summary>
        public static bool IsProviderName(string provider)
        {
            // Checks ASCII ranges only, so letters such as "é" or upper-case letters are refused.
            if (provider == null || provider.Length == 0 || provider[0] < 'a' || provider[0] > 'z')
            {
                return false;
            }

            foreach (var character in provider)
            {
                if (!((character >= 'a' && character <= 'z') || (character >= '0' && character <= '9')))
                {
                    return false;
                }
            }

            return true;
        }

        public bool Equals(MountIdentity other)
        {
            // Ordinal comparison: identities differing only in case are distinct, though valid
            // ones are always lower case.
            return other != null
                && string.Equals(Provider, other.Provider, StringComparison.Ordinal)
                && Key.Equals(other.Key);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as MountIdentity);
        }

        public override int GetHashCode()
        {
            // Hashes the same text Equals compares, so equal identities hash alike.
            return StringComparer.Ordinal.GetHashCode(StoreId);
        }

        public override string ToString()
        {
            return StoreId;
        }
    }

    /// <summary>
    /// A mount's key: lower-case letters, digits and dashes, starting with a letter or digit, up to
    /// <see cref="MaximumLength"/> characters.
    /// </summary>
    public sealed class MountKey : IEquatable<MountKey>
    {
        public const int MaximumLength = 64;

        /// <summary>
        /// Private so every key passes IsValid, through Parse or TryParse.
        /// </summary>
        private MountKey(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public static bool IsValid(string value)
        {
            // Length is checked first; e.g. a 65-character key fails before any character is read.
            if (value == null || value.Length == 0 || value.Length > MaximumLength)
            {
                return false;
            }

            for (var index = 0; index < value.Length; index++)
            {
                var character = value[index];
                var letterOrDigit = (character >= 'a' && character <= 'z') || (character >= '0' && character <= '9');
                // A dash is allowed anywhere but first; a trailing dash or doubled dashes pass, so
                // "a--" is a key.
                if (!letterOrDigit && (index == 0 || character != '-'))
                {
                    return false;
                }
            }

            return true;
        }

        public static MountKey Parse(string value)
        {
            if (!IsValid(value))
            {
                throw new ArgumentException(Describe(value), nameof(value));
            }

            return new MountKey(value);
        }

        public static bool TryParse(string value, out MountKey key)
        {
            // Unlike Parse, bad text yields false and a null key instead of an exception.
            key = IsValid(value) ? new MountKey(value) : null;
            return key != null;
        }

        /// <summary>
        /// Explains why the text is not a mount key.
        /// </summary>
        public static string Describe(string value)
        {
            // The offending text is quoted in the message, so it appears in any exception built
            // from it.
            var problem = string.IsNullOrEmpty(value)
                ? "A mount key is required"
                : "'" + value + "' is not a mount key";
            return problem
                + " (lower-case letters, digits and dashes, starting with a letter or digit, up to "
                + MaximumLength.ToString() + " characters).";
        }

        public bool Equals(MountKey other)
        {
            return other != null && string.Equals(Value, other.Value, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as MountKey);
        }

        public override int GetHashCode()
        {
            return StringComparer.Ordinal.GetHashCode(Value);
        }

        public override string ToString()
        {
            return Value;
        }
    }
}
