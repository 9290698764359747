/*
 * Exposes a "send-email" tool. After a complete call it parses the JSON arguments, rejects a
 * missing to, subject or body, builds a MailMessage whose sender comes from the current user, and
 * hands it to Sitecore's MainUtil.SendMail. Blank entries in the recipient lists are skipped.
 * Success returns a JSON summary, while send failures are logged and returned as Error.
 * SetToolCallDescriptionAsync parses the same arguments separately to show the recipients in the
 * display name.
 */
using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.Operations;
using Sitecore;
using Sitecore.Diagnostics;
using Account = Sitecore.Security.Accounts.Account;

namespace Ixrovik.Ai.Functions;

/// <summary>
/// Agent function that sends an email via Sitecore MainUtil.SendMail.
/// Uses the SMTP configuration from the Sitecore configuration.
/// </summary>
public class SendEmailFunction : BaseAgentFunction
{
   public SendEmailFunction(ITraceLog traceLog) : base(traceLog)
   {
   }

   public override string FunctionName => "send-email";

   public override string Description =>
      "Send an email to one or more recipients on behalf of the current user";

   public override string DefaultFolderName => "Communication";

   /// <summary>
   /// Only to, subject and body are required; cc and bcc may be left out, and the body is sent as
   /// plain text.
   /// </summary>
   public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
   {
      return Task.FromResult(new GptFunctionParameters
      {
         type = "object",
         properties = new Dictionary<string, GptFunctionParameter>
         {
            {
               "to", new GptFunctionParameter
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
               "subject", new GptFunctionParameter
               {
                  type = "string",
                  description = "Email subject"
               }
            },
            {
               "body", new GptFunctionParameter
               {
                  type = "string",
                  description = "Email body text (plain text)"
               }
            },
            {
               "cc", new GptFunctionParameter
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
               "bcc", new GptFunctionParameter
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
         required = new List<string> { "to", "subject", "body" }
      });
   }

   /// <summary>
   /// The name becomes "Send Email to " followed by the recipients joined with ", ". isComplete is
   /// not checked, so partial JSON that fails to parse just keeps the plain name.
   /// </summary>
   public override Task SetToolCallDescriptionAsync(
      ExtendedToolCall extendedToolCall,
      bool isComplete,
      FunctionCallContext context)
   {
      var displayName = "Send Email";
      try
      {
         var sendArgs = JsonConvert.DeserializeObject<SendEmailArgs>(extendedToolCall.Function.Arguments ?? "{}");
         if (sendArgs?.To != null && sendArgs.To.Count > 0)
            displayName += " to " + string.Join(", ", sendArgs.To);
      }
      catch
      {
         // Use default display name if args fail to parse
      }

      extendedToolCall.DisplayName = displayName;
      return Task.CompletedTask;
   }

   public override async Task<ToolCallResult> ExecuteAsync(
      string args,
      string callId,
      bool isComplete,
      AgentFunctionCallContext context,
      User user = null)
   {
      // Partial streamed calls return null and send nothing.
      if (!isComplete)
         return null;

      if (string.IsNullOrWhiteSpace(args))
         return new ToolCallResult { Error = "Missing arguments" };

      SendEmailArgs sendArgs;
      try
      {
         sendArgs = JsonConvert.DeserializeObject<SendEmailArgs>(args);
      }
      catch (Exception e)
      {
         return new ToolCallResult { Error = "Invalid arguments: " + e.Message };
      }

      // Checks run in the order to, subject, body, and the first failure is the one reported.
      if (sendArgs?.To == null || sendArgs.To.Count == 0)
         return new ToolCallResult { Error = "Parameter 'to' is required" };
      if (string.IsNullOrWhiteSpace(sendArgs.Subject))
         return new ToolCallResult { Error = "Parameter 'subject' is required" };
      if (string.IsNullOrWhiteSpace(sendArgs.Body))
         return new ToolCallResult { Error = "Parameter 'body' is required" };

      try
      {
         // The sender is resolved before the message is built, so its address can also be echoed
         // in the result.
         var fromAddress = GetFromAddress(user);
         
         // The using declaration disposes the message when the method leaves this block, after
         // sending or on an exception.
         using var mail = new MailMessage();
         mail.From = fromAddress;
         foreach (var recipient in sendArgs.To)
         {
            if (!string.IsNullOrWhiteSpace(recipient))
               mail.To.Add(recipient);
         }

         if (sendArgs.Cc != null)
         {
            foreach (var cc in sendArgs.Cc)
            {
               if (!string.IsNullOrWhiteSpace(cc))
                  mail.CC.Add(cc);
            }
         }

         if (sendArgs.Bcc != null)
         {
            foreach (var bcc in sendArgs.Bcc)
            {
               if (!string.IsNullOrWhiteSpace(bcc))
                  mail.Bcc.Add(bcc);
            }
         }

         mail.Subject = sendArgs.Subject;
         mail.Body = sendArgs.Body;

         // An address that MailAddressCollection.Add rejects throws before this point; both that
         // and a send failure end in the catch below.
         Sitecore.MainUtil.SendMail(mail);

         // The lists are joined with "; " from the original arguments, so they echo the input as
         // given.
         var result = new SendEmailResult
         {
            To = sendArgs.To != null ? string.Join("; ", sendArgs.To) : null,
            Cc = sendArgs.Cc != null ? string.Join("; ", sendArgs.Cc) : null,
            Bcc = sendArgs.Bcc != null ? string.Join("; ", sendArgs.Bcc) : null,
            Subject = sendArgs.Subject,
            From = fromAddress.Address
         };

         return new ToolCallResult
         {
            Json = JsonConvert.SerializeObject(result),
            Message = "Email sent"
         };
      }
      catch (Exception ex)
      {
         Log.Error("SendEmailFunction failed to send email: " + ex.Message, ex, this);
         return new ToolCallResult { Error = "Failed to send email: " + ex.Message };
      }
   }
   
   /// <summary>
   /// The sender address comes from the passed user's Email, then the Sitecore context user's
   /// profile email, then a fixed fallback. The display name comes from FullName, then Name, then
   /// the context user's LocalName, and may end up null.
   /// </summary>
   private static MailAddress GetFromAddress(User user)
   {
      var email = user?.Email;
      if (string.IsNullOrWhiteSpace(email))
      {
          var sitecoreUser = Context.User;
          email = sitecoreUser?.Profile?.Email;
      }

      if (string.IsNullOrWhiteSpace(email))
      {
          email = "not-a@real.address";
      }

      var displayName = user?.FullName
          ?? user?.Name
          ?? (Context.User as Account)?.LocalName;

      return new MailAddress(email, displayName);
   }
   
   /// <summary>
   /// Arguments read from the tool-call JSON; the list fields stay null when the keys are absent.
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
