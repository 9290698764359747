/*
 * Chooses the HTTP header that carries a provider credential: a raw api-key header for Azure
 * OpenAI in key mode, otherwise an Authorization Bearer header, returned as a small immutable
 * name/value pair.
 */
using System;

namespace Ixrovik.Ai
{
    public static class ProviderAuthHeader
    {
        public static ProviderAuthHeaderValue Resolve(
            string providerType,
            bool usesApiKey,
            string token )
        {
            if( string.IsNullOrWhiteSpace( token ) )
            {
                throw new ArgumentException( "Authentication token cannot be empty", nameof( token ) );
            }

            bool isAzureOpenAi = string.Equals(
                providerType?.Trim(),
                "azure-openai",
                StringComparison.OrdinalIgnoreCase );
            // Both conditions are required. An azure-openai provider without key mode, or key mode
            // on any other provider, falls through to Bearer. The type is trimmed and compared
            // case-insensitively, and null counts as not Azure.
            if( usesApiKey && isAzureOpenAi )
            {
                return new ProviderAuthHeaderValue( "api-key", token );
            }

            return new ProviderAuthHeaderValue( "Authorization", "Bearer " + token );
        }
    }

    public sealed class ProviderAuthHeaderValue
    {
        public ProviderAuthHeaderValue( string name, string value )
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public string Value { get; }
    }
}
