/*
 * Exposes a "request-clarification" tool that pauses the agent so it can ask the user one question
 * or a group of questions. The raw argument text of each call is hashed with SHA-256, and
 * ExecuteAsync returns that hash as the WaitingForHumanUniqueHashSeed.
 * ValidateAndStoreDismissedHash records any hash passed to it in a static dictionary shared by all
 * instances, with an expiry three days later. Before asking again, ExecuteAsync looks up the
 * current hash, and while the stored expiry lies ahead it returns a "dismissed_recently" result
 * instead of a waiting one. IsHashDismissed and GetApprovalInfo read the same dictionary. Expired
 * entries are dropped when a lookup finds them or by a sweep that runs at most once an hour.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Ixrovik.Agents;
using Ixrovik.Operations;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Agent function that suspends execution to request more information from the user.
    /// Returns WaitingForHuman, which the transport converts to a PendingApprovalRequest.
    /// </summary>
    public class NeedMoreInformationFunction : BaseAgentFunction
    {
        /// <summary>
        /// Stores validated dismissed hashes with sliding expiration (3 days).
        /// Key: hash string, Value: expiration DateTime
        /// </summary>
        private static readonly ConcurrentDictionary<string, DateTime> _dismissedHashes = new();
        /// <summary>
        /// Each store or re-store sets the expiry three days past that moment; reads never extend
        /// it.
        /// </summary>
        private static readonly TimeSpan SlidingExpiration = TimeSpan.FromDays(3);
        /// <summary>
        /// Minimum gap between full sweeps; lookups in between still compare each expiry
        /// themselves.
        /// </summary>
        private static readonly TimeSpan CleanupInterval = TimeSpan.FromHours(1);
        /// <summary>
        /// Static and starting at type initialisation, so the first sweep runs no earlier than an
        /// hour after the type is first used.
        /// </summary>
        private static DateTime _lastCleanup = DateTime.UtcNow;

        public NeedMoreInformationFunction(ITraceLog traceLog) : base(traceLog)
        {
        }

        /// <summary>
        /// Also copied into FunctionCalled on the waiting result.
        /// </summary>
        public override string FunctionName => "request-clarification";

        public override string Description =>
            "Requests more information from the user when the task is ambiguous or critical details are missing. " +
            "Execution pauses until the user replies. Use 'single' for one question with an optional single-choice list, " +
            "or 'group' for multiple related questions. Do not use if you already have enough evidence to proceed.";

        public override string DefaultFolderName => "Agents";

        /// <summary>
        /// Provides call parameters for needing more information from the user.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            // Only request_type, message and question are required; questions and options are
            // optional and only read for the matching request type in ExecuteAsync.
            GptFunctionParameters functionParameters = new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    ["request_type"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Whether you're requesting a single piece of information or a group of related information.",
                        @Enum = new List<string> { "single", "group" }
                    },
                    ["message"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "The message to display to the user. Frame the question clearly and concisely."
                    },
                    ["question"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "For single type: Question text to display. For group: Can be empty or provide overall context."
                    },
                    ["questions"] = new GptFunctionParameter
                    {
                        type = "array",
                        description = "For group type only: List of questions requiring specific information.",
                        items = new ArrayItems
                        {
                            type = "object",
                            properties = new Dictionary<string, GptFunctionParameter>
                            {
                                ["question"] = new GptFunctionParameter
                                {
                                    type = "string",
                                    description = "The question text to display to the user."
                                },
                                ["identifier"] = new GptFunctionParameter
                                {
                                    type = "string",
                                    description = "Unique identifier for this question (e.g., 'email_address', 'font_size')."
                                },
                                ["example_response"] = new GptFunctionParameter
                                {
                                    type = "string",
                                    description = "Example of the expected response format to guide the user."
                                }
                            },
                            required = new List<string> { "question", "identifier", "example_response" }
                        }
                    },
                    ["options"] = new GptFunctionParameter
                    {
                        type = "array",
                        description = "Optional: For single type only - provide 2-4 suggested answer options as buttons. These appear as quick-response buttons on the server side.",
                        items = new ArrayItems
                        {
                            type = "string"
                        }
                    }
                },
                required = new List<string> { "request_type", "message", "question" }
            };

            return Task.FromResult(functionParameters);
        }

        /// <summary>
        /// Acts only on the completed call and reports every failure as an Error result. The hash
        /// covers the exact argument text, so the same question with different whitespace or key
        /// order counts as a new request and is not treated as dismissed.
        /// </summary>
        public override Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            // Argument fragments that are still streaming produce no result.
            if (!isComplete)
                return Task.FromResult<ToolCallResult>(null);

            try
            {
                NeedMoreInformationArgs fnArgs = ParseFunctionArgs<NeedMoreInformationArgs>(args);

                // A missing request_type still parses as "single" because of the property default.
                if (fnArgs == null)
                {
                    return Task.FromResult(new ToolCallResult
                    {
                        Error = "Failed to parse arguments for need-more-information."
                    });
                }

                // Build the specific hash from the function arguments
                string specificHash = BuildHash(args);

                // Periodically clean up expired entries
                CleanupExpiredHashes();

                // Check if this exact call has already been dismissed
                if (_dismissedHashes.TryGetValue(specificHash, out DateTime expiryAtTime))
                {
                    // Check if the hash has expired (sliding 3-day window)
                    if (DateTime.UtcNow >= expiryAtTime)
                    {
                        // Hash expired, remove it and proceed with the request
                        _dismissedHashes.TryRemove(specificHash, out _);
                    }
                    else
                    {
                        // Hash is still valid, return skip message without asking again
                        return Task.FromResult(new ToolCallResult
                        {
                            Message = "User has already dismissed this information request for the same context and arguments. Continue with available information or call escalate-to-human-support if required.",
                            ReturnValues = new Dictionary<string, string>
                            {
                                ["informationRequestStatus"] = "dismissed_recently",
                                ["doNotAskAgain"] = bool.TrueString.ToLowerInvariant(),
                                ["dismissedHash"] = specificHash
                            }
                        });
                    }
                }

                // Prepare stored args (remove any UI responses field specific to this function)
                string argsToStore = args;
                // Only the parsed fields are serialized, so extra JSON properties in the original
                // call are dropped from the stored Args, and absent fields appear as null.
                dynamic tempArgs = new
                {
                    request_type = fnArgs.RequestType,
                    message = fnArgs.Message,
                    question = fnArgs.Question,
                    questions = fnArgs.Questions,
                    options = fnArgs.Options
                };
                argsToStore = JsonConvert.SerializeObject(tempArgs);

                // Message and WaitingForHumanMessage carry the same text, and the hash seed ties
                // any later dismissal back to these exact arguments.
                ToolCallResult waitResult = new ToolCallResult
                {
                    Message = fnArgs.Message,
                    WaitingForHumanMessage = fnArgs.Message,
                    WaitingForHumanUniqueHashSeed = specificHash,
                    Args = argsToStore,
                    FunctionCalled = FunctionName
                };
                // request_type is echoed for every value, including ones other than single or
                // group.
                waitResult.ReturnValues["request_type"] = fnArgs.RequestType;

                // Any other request type leaves only request_type in ReturnValues; a group with no
                // questions leaves QuestionGroup unset.
                switch (fnArgs.RequestType)
                {
                    case "single":
                        // ReturnValues holds strings, so the option list is stored as one JSON
                        // string, and an empty list is left out.
                        waitResult.ReturnValues["question"] = fnArgs.Question;
                        if (fnArgs.Options != null && fnArgs.Options.Any())
                        {
                            waitResult.ReturnValues["options"] = JsonConvert.SerializeObject(fnArgs.Options);
                        }
                        break;
                    case "group":
                        if (fnArgs.Questions != null && fnArgs.Questions.Any())
                        {
                            // The whole question list is stored as a single JSON string.
                            waitResult.QuestionGroup = JsonConvert.SerializeObject(fnArgs.Questions);
                        }
                        break;
                }

                return Task.FromResult(waitResult);
            }
            catch (Exception ex)
            {
                return Task.FromResult(new ToolCallResult
                {
                    Error = $"Failed to process need-more-information request: {ex.Message}"
                });
            }
        }

        /// <summary>
        /// An incomplete call always needs approval and carries a result with WaitingForHuman set.
        /// For a complete call, approval is waived only when the args hash is stored and its expiry
        /// has passed, and that entry is removed. Every other path returns Required, including an
        /// unexpired entry, an unknown hash, blank args or a parse failure.
        /// </summary>
        public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
        {
            if (!isComplete)
            {
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Required,
                    ToolCallResult = new ToolCallResult { WaitingForHuman = true }
                };
            }

            if (!string.IsNullOrWhiteSpace(args))
            {
                try
                {
                    NeedMoreInformationArgs fnArgs = ParseFunctionArgs<NeedMoreInformationArgs>(args);
                    if (fnArgs != null)
                    {
                        string specificHash = BuildHash(args);

                        if (_dismissedHashes.TryGetValue(specificHash, out DateTime expiryAtTime))
                        {
                            if (DateTime.UtcNow >= expiryAtTime)
                            {
                                // After this removal, a second check of the same args finds no
                                // entry and returns Required.
                                _dismissedHashes.TryRemove(specificHash, out _);
                                return new ApprovalInfo
                                {
                                    Status = ApprovalStatus.NotRequired,
                                    ToolCallResult = new ToolCallResult
                                    {
                                        Message = fnArgs.Message,
                                        Args = args
                                    }
                                };
                            }
                        }
                    }
                }
                catch
                { }
            }

            return new ApprovalInfo { Status = ApprovalStatus.Required };
        }

        public override Task SetToolCallDescriptionAsync(ExtendedToolCall extendedToolCall, bool isComplete, FunctionCallContext context)
        {
            extendedToolCall.DisplayName = isComplete ? "Waiting for input" : "Waiting for input...";
            return Task.CompletedTask;
        }

        /// <summary>
        /// Validates a dismissed hash supplied from the pending approval request.
        /// Adds it to the dismissed hashes map and extends the window by 3 days.
        /// </summary>
        public static bool ValidateAndStoreDismissedHash(string hashString)
        {
            // Blank input stores nothing and returns false; any other non-blank string is stored
            // as given.
            if (string.IsNullOrWhiteSpace(hashString))
            {
                return false;
            }

            // Adds the hash to the cache with a 3-day sliding expiration.
            // If it already exists, it updates the expiration time.
            _dismissedHashes.AddOrUpdate(
                hashString,
                DateTime.UtcNow.Add(SlidingExpiration),
                (key, oldValue) => DateTime.UtcNow.Add(SlidingExpiration));

            return true;
        }

        /// <summary>
        /// Checks if a hash has been validated as dismissed and is still valid.
        /// </summary>
        public static bool IsHashDismissed(string hashString)
        {
            if (string.IsNullOrWhiteSpace(hashString))
            {
                return false;
            }

            // Periodically clean up expired entries
            CleanupExpiredHashes();

            // Reads the expiry without removing the entry, so an expired entry remains until a
            // sweep or a lookup in ExecuteAsync or GetApprovalInfo drops it.
            return _dismissedHashes.TryGetValue(hashString, out DateTime expiryAtTime) && DateTime.UtcNow < expiryAtTime;
        }

        /// <summary>
        /// SHA-256 of the call's argument text as lower-case hex, so the same arguments always give
        /// the same hash.
        /// </summary>
        private static string BuildHash(string args)
        {
            // A new SHA256 instance is created and disposed on each call.
            using (SHA256 sha = SHA256.Create())
            {
                // Null args hash the same as an empty string, and the UTF-8 bytes are hashed, so
                // identical text always gives the same digest.
                byte[] hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(args ?? string.Empty));
                // "x2" writes two lower-case hex digits per byte, so the 32-byte digest becomes a
                // 64-character string.
                return string.Concat(hash.Select(b => b.ToString("x2")));
            }
        }

        /// <summary>
        /// Removes expired hash entries from the dictionary.
        /// Called periodically to prevent unbounded growth.
        /// </summary>
        private static void CleanupExpiredHashes()
        {
            DateTime now = DateTime.UtcNow;

            // Only cleanup if enough time has passed since last cleanup
            if (now - _lastCleanup < CleanupInterval)
            {
                return;
            }

            _lastCleanup = now;

            // Remove all entries that have expired
            List<string> expiredKeys = _dismissedHashes
                .Where(kvp => now >= kvp.Value)
                .Select(kvp => kvp.Key)
                .ToList();

            // Keys are collected first and removed afterwards; TryRemove simply returns false for
            // a key that is already gone.
            foreach (string key in expiredKeys)
            {
                _dismissedHashes.TryRemove(key, out _);
            }
        }

        /// <summary>
        /// Arguments for the needing more information function.
        /// </summary>
        public class NeedMoreInformationArgs
        {
            /// <summary>
            /// Defaults to "single" when the property is absent from the JSON.
            /// </summary>
            [JsonProperty("request_type")]
            public string RequestType { get; set; } = "single";

            [JsonProperty("message")]
            public string Message { get; set; }

            [JsonProperty("question")]
            public string Question { get; set; }

            /// <summary>
            /// Read from the "questions" array described by the item schema in GetParametersAsync
            /// and serialized whole into QuestionGroup.
            /// </summary>
            [JsonProperty("questions")]
            public List<QuestionItem> Questions { get; set; }

            /// <summary>
            /// Used only for "single" requests, where a non-empty list is copied into
            /// ReturnValues["options"].
            /// </summary>
            [JsonProperty("options")]
            public List<string> Options { get; set; }
        }
    }
}
