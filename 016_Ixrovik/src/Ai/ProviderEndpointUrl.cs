/*
 * Joins a base API URL and an endpoint path into one URL, putting the model name into a [MODEL]
 * placeholder and merging the query strings of both parts.
 */
using System;

namespace Ixrovik.Ai
{
    public static class ProviderEndpointUrl
    {
        public static string Build( string baseApiUrl, string apiPath, string? model = null )
        {
            if( string.IsNullOrWhiteSpace( baseApiUrl ) )
            {
                throw new ArgumentException( "Base URL cannot be empty", nameof( baseApiUrl ) );
            }

            if( string.IsNullOrWhiteSpace( apiPath ) )
            {
                throw new ArgumentException( "API path cannot be empty", nameof( apiPath ) );
            }

            string baseValue = baseApiUrl.Trim();
            if( model != null )
            {
                // With a null model, any [MODEL] placeholder is left in the URL as written.
                baseValue = baseValue.Replace( "[MODEL]", model );
            }

            SplitPathAndQuery( baseValue, out string basePath, out string? baseQuery );
            SplitPathAndQuery( apiPath, out string endpointPath, out string? endpointQuery );

            string normalizedPath = basePath.TrimEnd( '/' ) + "/" + endpointPath.TrimStart( '/' );
            string? query = baseQuery;
            if( !string.IsNullOrEmpty( endpointQuery ) )
            {
                query = string.IsNullOrEmpty( query )
                    ? endpointQuery
                    : query + "&" + endpointQuery;
            }

            return string.IsNullOrEmpty( query )
                ? normalizedPath
                : normalizedPath + "?" + query;
        }

        private static void SplitPathAndQuery( string value, out string path, out string? query )
        {
            // Splits at the first '?' only; with no '?' the query is an empty string, not null.
            int queryIndex = value.IndexOf( '?' );
            if( queryIndex < 0 )
            {
                path = value;
                query = string.Empty;
                return;
            }

            path = value.Substring( 0, queryIndex );
            query = value.Substring( queryIndex + 1 );
        }
    }
}
