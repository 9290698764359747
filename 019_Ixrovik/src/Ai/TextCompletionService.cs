/*
 * Produces short AI-generated text: GeneratePageSummary and GetTextCompletion each build a system
 * instruction and a user message, then send them through GetClientResponse to the completion model
 * from settings. Any failure, from empty input to client errors or exceptions, is logged through
 * the trace log and turned into a null result. Callers must therefore treat null as "no text".
 */
using Ixrovik.Ai.Clients;
using Ixrovik.Data;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Sitecore.StringExtensions;

namespace Ixrovik.Ai
{
    public class TextCompletionService
    {
        private readonly ITraceLog _traceLog;
        private readonly AiModel _model;
        private readonly int _maxCompletionLength;

        public TextCompletionService(ITraceLog traceLog, IxrovikSettings settings)
        {
            _traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
            // The model and word limit are read once here; later settings changes are not seen by
            // this instance.
            _model = settings.GetTextCompletionModel();
            _maxCompletionLength = settings.GetTextCompletionWordCount();
        }

        /// <summary>
        /// Generates a summary of page content using the configured completion model.
        /// </summary>
        /// <param name="pageContent">Full aggregated content from the page's pagelet tree</param>
        /// <param name="pageName">Name of the page being summarized</param>
        /// <returns>Generated summary text, or null if generation fails</returns>
        public async Task<string> GeneratePageSummary(string pageContent, string pageName)
        {
            try
            {
                // Blank content returns before any API call is made.
                if (string.IsNullOrWhiteSpace(pageContent))
                {
                    _traceLog.Warn<TextCompletionService>("Page content is empty for summary generation");
                    return null;
                }

                var summaryMessages = new List<ChatMessage>
                {
                    new ChatMessage
                    {
                        Role = "system",
                        Content = @"You are a helpful assistant that creates concise summaries of web page content. Generate a brief, informative summary (2-3 sentences, max 150 words) that captures the main purpose and key information of the page. Focus on what the page is about and what users can find or do there. Be clear and direct. Do not use phrases like 'This page' or 'The content describes' - just state the information directly.",
                        Name = "System"
                    },
                    new ChatMessage
                    {
                        Role = "user",
                        Content = $"Page Name: {pageName}\n\nContent:\n{pageContent}\n\nGenerate a concise summary:",
                        Name = "User"
                    }
                };

                // Null here means GetClientResponse has already logged the failure; the
                // null-conditional chain then returns null.
                var response = await GetClientResponse(summaryMessages);

                return response?.Content?.Trim();
            }
            catch (Exception ex)
            {
                _traceLog.Error<TextCompletionService>("Error generating page summary: " + ex.Message, ex);
                return null;
            }
        }

        public async Task<string> GetTextCompletion(string originalText, string context)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(originalText))
                {
                    _traceLog.Warn<TextCompletionService>("No text given for completiotion");
                    return null;
                }

                // Without context the user message carries only the text; with context, a
                // ContextInformation section follows it.
                var contextInfo = context.IsNullOrEmpty() ? "" : $"ContextInformation:\n{context}\n\n";
                
                var completionMessages = new List<ChatMessage>
                {
                    new ChatMessage
                    {
                        // The word limit from settings is appended to the instruction; with a
                        // limit of 10 it ends with "should not exceed a length of 10 words". This
                        // only asks the model for a length. The hard cap is MaxResponseTokens in
                        // GetClientResponse.
                        Role = "system",
                        Content = @"You are a sentence completion tool. **ALWAYS**: ONLY provide the completion text (what comes after the user's text), never repeat any part of what the user wrote. Your completion should flow naturally from the user's text. Make fitting suggestions based on both, the user text and the given context information" + $"Completion should not exceed a length of {_maxCompletionLength} words",
                        Name = "System"
                    },
                    new ChatMessage
                    {
                        Role = "user",
                        Content = $"User Text: {originalText}\n\n {contextInfo}",
                        Name = "User"
                    }
                };

                var response = await GetClientResponse(completionMessages);

                return response?.Content?.Trim();
            }
            catch (Exception ex)
            {
                _traceLog.Error<TextCompletionService>("Error generating text completion: " + ex.Message, ex);
                return null;
            }
        }

        private async Task<GptResponse> GetClientResponse(List<ChatMessage> messages)
        {
            // A new client is created for every request from the stored model.
            var client = ChatGptApiClient.Create(_model, _traceLog);
            if (client == null)
            {
                _traceLog.Error<TextCompletionService>("Failed to create API client for page summary generation");
                return null;
            }

            // No temperature is sent, the response length is capped by the model's
            // MaxResponseTokens, and plain text rather than JSON is requested.
            var response = await client.GetResponse(
                _model,
                messages,
                temperature: null,
                maxTokens: _model.MaxResponseTokens,
                jsonResponse: false);

            // Empty content is checked first, so a response without content is reported as empty
            // even when it carries an error.
            if (response == null || string.IsNullOrWhiteSpace(response.Content))
            {
                _traceLog.Error<TextCompletionService>("AI API returned null or empty response for page summary generation");
                return null;
            }

            // A response that has content but also an error text is still rejected.
            if (!string.IsNullOrWhiteSpace(response.Error))
            {
                _traceLog.Error<TextCompletionService>("AI API error during page summary generation: " + response.Error);
                return null;
            }

            return response;
        }
    }
}
