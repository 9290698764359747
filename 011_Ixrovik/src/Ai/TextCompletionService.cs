/*
 * Sends two kinds of one-shot prompts to the configured text completion model and returns the
 * trimmed reply: a page summary and a continuation of the user's text. Both public methods read
 * the model and word limit from settings on each call and build a system and a user message. Both
 * then go through GetClientResponse, which creates a client per call. It returns null for a
 * missing model, a missing client, an empty reply or a reported error. The public methods also
 * catch any exception and return null, so callers see null for every failure. Missing-model
 * warnings are throttled through static state shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixrovik.Ai.Clients;
using Ixrovik.Settings;

namespace Ixrovik.Ai
{
    public class TextCompletionService
    {
        private readonly ITraceLog _traceLog;
        private readonly IxrovikSettings _settings;
        /// <summary>
        /// Static, so the throttle window applies across every instance of the service, not per
        /// instance.
        /// </summary>
        private static readonly TimeSpan ConfigurationWarningInterval = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Guards _lastMissingModelWarningUtc so that checking the window and moving it happen as
        /// one step.
        /// </summary>
        private static readonly object ConfigurationWarningLock = new object();
        /// <summary>
        /// MinValue makes the first missing-model warning always pass the interval check.
        /// </summary>
        private static DateTime _lastMissingModelWarningUtc = DateTime.MinValue;

        public TextCompletionService(
            ITraceLog traceLog,
            IxrovikSettings settings)
        {
            _traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        /// <summary>
        /// Built fresh by GetRuntimeSettings on every request instead of being cached in the
        /// service.
        /// </summary>
        private sealed class RuntimeSettings
        {
            public AiModel Model { get; set; }
            public int MaxCompletionLength { get; set; }
        }

        public async Task<string> GeneratePageSummary(string pageContent, string pageName)
        {
            try
            {
                // Empty content returns null before settings are read or any model is called.
                if (string.IsNullOrWhiteSpace(pageContent))
                {
                    _traceLog.Warn<TextCompletionService>("Page content is empty for summary generation");
                    return null;
                }

                var messages = new List<ChatMessage>
                {
                    new ChatMessage
                    {
                        Role = "system",
                        Content = "You are a helpful assistant that creates concise summaries of web page content. Generate a brief, informative summary (2-3 sentences, max 150 words) that captures the main purpose and key information of the page. Focus on what the page is about and what users can find or do there. Be clear and direct. Do not use phrases like 'This page' or 'The content describes' - just state the information directly.",
                        Name = "System",
                    },
                    new ChatMessage
                    {
                        Role = "user",
                        Content = $"Page Name: {pageName}\n\nContent:\n{pageContent}\n\nGenerate a concise summary:",
                        Name = "User",
                    }
                };

                // The summary uses only the model; MaxCompletionLength applies just to text
                // completion.
                var settings = GetRuntimeSettings();
                var response = await GetClientResponse(settings.Model, messages, "page summary generation");
                return response?.Content?.Trim();
            }
            catch (Exception ex)
            {
                _traceLog.Error<TextCompletionService>("Error generating page summary: " + ex.Message, ex);
                return null;
            }
        }

        public async Task<string> GetTextCompletion(string originalText, string context, string contentGuidance = null)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(originalText))
                {
                    _traceLog.Warn<TextCompletionService>("No text given for completion");
                    return null;
                }

                var settings = GetRuntimeSettings();
                // Context and guidance are added only when non-empty. Guidance "Be formal" ends
                // the system prompt as "...exceed a length of N words. Be formal".
                var contextValue = string.IsNullOrEmpty(context) ? "" : "ContextInformation:\n" + context + "\n\n";
                var guidance = string.IsNullOrEmpty(contentGuidance) ? "" : ". " + contentGuidance;

                var messages = new List<ChatMessage>
                {
                    new ChatMessage
                    {
                        Role = "system",
                        Content = $"You are a sentence completion tool. **ALWAYS**: ONLY provide the completion text (what comes after the user's text), never repeat any part of what the user wrote. Your completion should flow naturally from the user's text. Make fitting suggestions based on both, the user text and the given context information" +
                                  $"Completion should not exceed a length of {settings.MaxCompletionLength} words" + guidance,
                        Name = "System",
                    },
                    new ChatMessage
                    {
                        Role = "user",
                        Content = "User Text: " + originalText + "\n\n " + contextValue,
                        Name = "User",
                    }
                };

                var response = await GetClientResponse(settings.Model, messages, "text completion");
                return response?.Content?.Trim();
            }
            catch (Exception ex)
            {
                _traceLog.Error<TextCompletionService>("Error generating text completion: " + ex.Message, ex);
                return null;
            }
        }

        private RuntimeSettings GetRuntimeSettings()
        {
            return new RuntimeSettings
            {
                Model = _settings.GetTextCompletionModel(),
                MaxCompletionLength = _settings.GetTextCompletionWordCount()
            };
        }

        private async Task<GptResponse> GetClientResponse(
            AiModel model,
            List<ChatMessage> messages,
            string operationName)
        {
            if (model == null)
            {
                WarnMissingModel(operationName);
                return null;
            }

            // A new client is created from the model for every request, and a null client is
            // logged as an error.
            var client = ChatGptApiClient.Create(model, _traceLog);
            if (client == null)
            {
                _traceLog.Error<TextCompletionService>("Failed to create API client for " + operationName);
                return null;
            }

            // The reply length is capped by the model's own MaxResponseTokens.
            var response = await client.GetResponse(
                model,
                messages,
                null,
                null,
                model.MaxResponseTokens);

            // An empty Content is checked before Error. A reply carrying an error but no text is
            // therefore logged as empty, and its error text is not logged.
            if (response == null || string.IsNullOrWhiteSpace(response.Content))
            {
                _traceLog.Error<TextCompletionService>("AI API returned null or empty response for " + operationName);
                return null;
            }

            if (!string.IsNullOrWhiteSpace(response.Error))
            {
                _traceLog.Error<TextCompletionService>("AI API error during " + operationName + ": " + response.Error);
                return null;
            }

            return response;
        }

        private void WarnMissingModel(string operationName)
        {
            var now = DateTime.UtcNow;
            // The timestamp is moved only inside the lock, so concurrent callers cannot both pass.
            // Suppressed calls do not move it. Example: a warning at minute 0 is logged, one at
            // minute 3 is dropped, and the next one at minute 5 or later is logged again.
            lock (ConfigurationWarningLock)
            {
                if (now - _lastMissingModelWarningUtc < ConfigurationWarningInterval)
                    return;

                _lastMissingModelWarningUtc = now;
            }

            // The log write happens outside the lock. With the "0" format the five-minute interval
            // prints as "5".
            _traceLog.Warn<TextCompletionService>(
                $"Text completion model is not configured for {operationName}. " +
                $"Further warnings will be suppressed for {ConfigurationWarningInterval.TotalMinutes:0} minutes.");
        }
    }
}
