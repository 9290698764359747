/*
 * Exposes an email-sending tool to the agent: it declares the argument schema, builds the approval
 * prompt, shows a progress label, and sends a plain-text MailMessage through HostMail. Arguments
 * arrive as JSON text and are read into the private SendEmailArgs type. Both GetApprovalInfo and
 * ExecuteAsync act only once isComplete is true. Every complete call returns Required approval
 * with a high risk level. The sender comes from GetFromAddress, which prefers the passed User over
 * the ambient principal.
 */
using Newtonsoft.Json;
using Ixrovik;
using Ixrovik.Ai.Clients;
using Ixrovik.Hosting;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Security;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Threading.Tasks;

namespace Ixrovik.Ai.Functions
{
	public class SendEmailFunction : BaseAgentFunction
	{
		public SendEmailFunction(ITraceLog traceLog)
			: base(traceLog)
		{
		}

		public override string FunctionName => "send-email";

		public override string Description => "Send an email to one or more recipients on behalf of the current user";

		public override string DefaultFolderName => "Communication";

		/// <summary>
		/// Only to, subject and body are marked required here. ExecuteAsync checks them again
		/// itself, and treats null or missing cc and bcc as absent.
		/// </summary>
		public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
		{
			return Task.FromResult(new GptFunctionParameters
			{
				type = "object",
				properties = new Dictionary<string, GptFunctionParameter>
				{
					{
						"to",
						new GptFunctionParameter
						{
							type = "array",
							description = "List of recipient email addresses",
							items = new ArrayItems
							{
								type = "string"
							}
						}
					},
					{
						"subject",
						new GptFunctionParameter
						{
							type = "string",
							description = "Email subject"
						}
					},
					{
						"body",
						new GptFunctionParameter
						{
							type = "string",
							description = "Email body text (plain text)"
						}
					},
					{
						"cc",
						new GptFunctionParameter
						{
							type = "array",
							description = "Optional list of CC recipients",
							items = new ArrayItems
							{
								type = "string"
							}
						}
					},
					{
						"bcc",
						new GptFunctionParameter
						{
							type = "array",
							description = "Optional list of BCC recipients",
							items = new ArrayItems
							{
								type = "string"
							}
						}
					}
				},
				required = new List<string>
				{
					"to",
					"subject",
					"body"
				}
			});
		}

		public override Task SetToolCallDescriptionAsync(ExtendedToolCall extendedToolCall, bool isComplete, FunctionCallContext context)
		{
			var displayName = "Send Email";

			try
			{
				// Arguments may be incomplete JSON while isComplete is false. Any parse exception
				// is swallowed, so the label stays "Send Email" until the To list can be read.
				var args = JsonConvert.DeserializeObject<SendEmailArgs>(extendedToolCall.Function.Arguments ?? "{}");
				if (args?.To != null && args.To.Count > 0)
				{
					displayName = $"Send Email to {string.Join(", ", args.To)}";
				}
			}
			catch
			{
			}

			extendedToolCall.DisplayName = displayName;
			return Task.CompletedTask;
		}

		public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
		{
			// Wait until arguments are complete before asking for approval.
			if (!isComplete)
			{
				return new ApprovalInfo
				{
					Status = ApprovalStatus.Pending,
					Summary = "Awaiting complete arguments to evaluate email approval."
				};
			}

			// An unreadable argument string still yields Required approval with a generic summary,
			// so approval is asked for on every complete call.
			var parsed = ParseFunctionArgs<SendEmailArgs>(args);
			if (parsed == null)
			{
				return new ApprovalInfo
				{
					Status = ApprovalStatus.Required,
					Summary = "This will send an email (arguments could not be validated).",
					RiskLevel = "high"
				};
			}

			return new ApprovalInfo
			{
				Status = ApprovalStatus.Required,
				Summary = BuildApprovalSummary(parsed),
				RiskLevel = "high"
			};
		}

		public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
		{
			if (!isComplete)
			{
				// Returning null rather than an error while arguments are incomplete means nothing
				// is sent from partial input.
				return null;
			}

			if (string.IsNullOrWhiteSpace(args))
			{
				return new ToolCallResult { Error = "Missing arguments" };
			}

			SendEmailArgs parsed;
			try
			{
				parsed = JsonConvert.DeserializeObject<SendEmailArgs>(args);
			}
			catch (System.Exception ex)
			{
				return new ToolCallResult { Error = $"Invalid arguments: {ex.Message}" };
			}

			// Only the list's count is checked here. Blank entries pass this check and are skipped
			// later when recipients are added, so ["", " "] passes but adds no To recipient.
			if (parsed?.To == null || parsed.To.Count == 0)
			{
				return new ToolCallResult { Error = "Parameter 'to' is required" };
			}

			if (string.IsNullOrWhiteSpace(parsed.Subject))
			{
				return new ToolCallResult { Error = "Parameter 'subject' is required" };
			}

			if (string.IsNullOrWhiteSpace(parsed.Body))
			{
				return new ToolCallResult { Error = "Parameter 'body' is required" };
			}

			try
			{
				var from = GetFromAddress(user);
				using (var message = new MailMessage())
				{
					message.From = from;
					foreach (var to in parsed.To)
					{
						if (!string.IsNullOrWhiteSpace(to))
						{
							// MailAddressCollection.Add throws FormatException for a malformed
							// address; the outer catch turns that into a "Failed to send email"
							// result.
							message.To.Add(to);
						}
					}

					if (parsed.Cc != null)
					{
						foreach (var cc in parsed.Cc)
						{
							if (!string.IsNullOrWhiteSpace(cc))
							{
								message.CC.Add(cc);
							}
						}
					}

					if (parsed.Bcc != null)
					{
						foreach (var bcc in parsed.Bcc)
						{
							if (!string.IsNullOrWhiteSpace(bcc))
							{
								message.Bcc.Add(bcc);
							}
						}
					}

					message.Subject = parsed.Subject;
					message.Body = parsed.Body;

					HostMail.Send(message);
				}

				// The result joins the raw lists with "; ", blank entries included, and resolves
				// the From address a second time instead of reusing the one on the message.
				var result = new SendEmailResult
				{
					To = parsed.To != null ? string.Join("; ", parsed.To) : null,
					Cc = parsed.Cc != null ? string.Join("; ", parsed.Cc) : null,
					Bcc = parsed.Bcc != null ? string.Join("; ", parsed.Bcc) : null,
					Subject = parsed.Subject,
					From = GetFromAddress(user).Address
				};

				return new ToolCallResult
				{
					Json = JsonConvert.SerializeObject(result),
					Message = "Email sent"
				};
			}
			catch (System.Exception ex)
			{
				TraceLog.Error<SendEmailFunction>($"SendEmailFunction failed to send email: {ex.Message}", ex);
				return new ToolCallResult { Error = $"Failed to send email: {ex.Message}" };
			}
		}

		private static MailAddress GetFromAddress(User user)
		{
			// Resolve the ambient principal once. For identity system users (User.Current == null),
			// the ambient principal still carries an email when the account has one.
			var subject = ContentSubjects.DescribeAmbient();

			// Build the From address without any fallback to system/system. Prefer the User
			// record's email, then the ambient subject, then a safe synthetic placeholder.
			var address = user?.Email;
			if (string.IsNullOrWhiteSpace(address))
			{
				address = subject?.Email;
			}
			if (string.IsNullOrWhiteSpace(address))
			{
				address = "not-a@real.address";
			}

			// Display name: User record first, then ambient display name, then the last
			// segment of the ambient domain\user form as a last resort.
			var displayName = user?.FullName ?? user?.Name ?? subject?.DisplayName
				?? subject?.UserName?.Split('\\').Last();

			// The display name may be null, which MailAddress accepts. As an example, an ambient
			// UserName of "CORP\svc" with no other name gives "svc", and a name with no backslash
			// is kept whole.
			return new MailAddress(address, displayName);
		}

		private static string BuildApprovalSummary(SendEmailArgs args)
		{
			string recipients = FormatRecipients(args?.To);
			string subject = string.IsNullOrWhiteSpace(args?.Subject) ? "(no subject)" : args.Subject;
			return $"This will send an email to {recipients} with subject '{subject}'.";
		}

		/// <summary>
		/// Entries are trimmed and blanks dropped, so [" a ", "", "b"] gives "a, b". A null or
		/// all-blank list gives "unspecified recipients".
		/// </summary>
		private static string FormatRecipients(IEnumerable<string> recipients)
		{
			if (recipients == null)
			{
				return "unspecified recipients";
			}

			var list = new List<string>();
			foreach (var recipient in recipients)
			{
				if (!string.IsNullOrWhiteSpace(recipient))
				{
					list.Add(recipient.Trim());
				}
			}

			if (list.Count == 0)
			{
				return "unspecified recipients";
			}

			return string.Join(", ", list);
		}

		/// <summary>
		/// The lowercase JSON names match the keys declared in GetParametersAsync. Missing optional
		/// lists stay null.
		/// </summary>
		private sealed class SendEmailArgs
		{
			[JsonProperty("to")]
			public List<string> To { get; set; }

			[JsonProperty("subject")]
			public string Subject { get; set; }

			[JsonProperty("body")]
			public string Body { get; set; }

			[JsonProperty("cc")]
			public List<string> Cc { get; set; }

			[JsonProperty("bcc")]
			public List<string> Bcc { get; set; }
		}
	}
}
