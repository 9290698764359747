/*
 * Builds the JSON-ready dictionaries for an embeddings request: multimodal content parts for each
 * input, prefixed text lists, the request body, and a batch entry that wraps that body. Nothing is
 * serialized here. Callers get nested dictionaries and lists whose keys become the wire field
 * names.
 */
using System;
using System.Collections.Generic;

namespace Ixrovik.Ai
{
    public static class EmbeddingRequestPayload
    {
        public static List<Dictionary<string, object>> CreateMultimodalInput(
            IList<EmbeddingInput> inputs,
            string? documentPrefix = null )
        {
            if( inputs == null )
            {
                throw new ArgumentNullException( nameof( inputs ) );
            }

            // Output has one entry per input, in order, so results can be matched to inputs by
            // index. A null input still yields an entry, with an empty content list.
            List<Dictionary<string, object>> output = new( inputs.Count );
            foreach( EmbeddingInput input in inputs )
            {
                List<Dictionary<string, object>> content = new( 2 );

                string? text = input?.Text;
                // The prefix is added only to non-blank text, so a whitespace-only item gets no
                // text part at all rather than a bare prefix; prefix "doc: " and text "cat" give
                // "doc: cat".
                if( !string.IsNullOrWhiteSpace( text ) )
                {
                    content.Add( new Dictionary<string, object>
                    {
                        ["type"] = "text",
                        ["text"] = ( documentPrefix ?? string.Empty ) + text
                    } );
                }

                if( input != null && input.HasImage )
                {
                    content.Add( new Dictionary<string, object>
                    {
                        ["type"] = "image_url",
                        ["image_url"] = new Dictionary<string, object>
                        {
                            ["url"] = input.ImageDataUrl
                        }
                    } );
                }

                output.Add( new Dictionary<string, object>
                {
                    ["content"] = content
                } );
            }

            return output;
        }

        // Asymmetric retrieval: a model trained to expect a task prefix must see
        // it on documents as well as on queries. Leaving the prefix off one side
        // is a genuine loss, not a neutral choice.
        public static IList<string> ApplyPrefix( IList<string> inputs, string prefix )
        {
            if( inputs == null ) throw new ArgumentNullException( nameof( inputs ) );
            // A null or empty prefix returns the caller's own list instance, not a copy, so later
            // changes to either list are shared.
            if( string.IsNullOrEmpty( prefix ) ) return inputs;

            List<string> output = new( inputs.Count );
            foreach( string input in inputs )
            {
                output.Add( prefix + input );
            }
            return output;
        }

        public static Dictionary<string, object> CreateBody(
            string model,
            object input,
            int? dimensions )
        {
            Dictionary<string, object> body = new Dictionary<string, object>
            {
                ["model"] = model,
                ["input"] = input,
                ["encoding_format"] = "float"
            };

            // Without dimensions the key is left out entirely rather than sent as null.
            if( dimensions.HasValue )
            {
                body["dimensions"] = dimensions.Value;
            }

            return body;
        }

        public static Dictionary<string, object> CreateBatchRequest(
            string customId,
            string model,
            string input,
            int? dimensions )
        {
            // Wraps a single-string body in a batch entry addressed to POST /v1/embeddings, with
            // customId passed through unchanged as custom_id.
            return new Dictionary<string, object>
            {
                ["custom_id"] = customId,
                ["method"] = "POST",
                ["url"] = "/v1/embeddings",
                ["body"] = CreateBody( model, input, dimensions )
            };
        }
    }
}
