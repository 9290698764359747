/*
 * Decides whether realtime frames about a content store must be cut down to an identity-only form,
 * and whether a recipient may be notified about such a store. Frame asks IdentityOnly about the
 * addressed item's database, then about each store the payload lists. On the first hit it swaps in
 * the payload's own identity frame. Store names are checked both as given and through the alias
 * ContractBrowseTree resolves. A lookup that throws makes the store count as identity-only, or the
 * recipient as not notifiable.
 */
using System;
using System.Net.WebSockets;
using Newtonsoft.Json;
using Ixrovik.Content;
using Ixrovik.Extensions.Attribution;
using Ixrovik.Operations;
using Ixrovik.Security;

namespace Ixrovik.Realtime
{
    /// <summary>
    /// Frames that touch a person store are reduced to their identity-only form.
    /// </summary>
    internal static class PersonStoreFrames
    {
        /// <summary>
        /// Blank names never count as person stores. Otherwise the name is checked directly, then
        /// through its alias; the alias is skipped when it is null or spelled exactly like the
        /// name.
        /// </summary>
        internal static bool IdentityOnly(string store)
        {
            if (string.IsNullOrWhiteSpace(store))
            {
                return false;
            }
            try
            {
                // The store id or the alias it resolves to: a frame reads as the person no matter
                // which of the two spellings the caller subscribed.
                if (PersonReadRoute.ReadsAsPerson(store))
                {
                    return true;
                }
                var aliased = ContractBrowseTree.StoreIdNamed(store);
                return aliased != null && !string.Equals(aliased, store, StringComparison.Ordinal)
                    && PersonReadRoute.ReadsAsPerson(aliased);
            }
            catch (Exception)
            {
                // When a lookup fails the frame is reduced rather than sent whole.
                return true;
            }
        }

        internal static Message Frame(Message message, ItemDescriptor addressed)
        {
            if (message == null)
            {
                return null;
            }
            var payload = message.Payload as IRealtimeIdentityFrame;
            // Example: the addressed database is not a person store and FrameStores is ["a", "b"]
            // with b a person store; the loop stops at b and the identity frame is sent.
            var identityOnly = IdentityOnly(addressed?.Database);
            if (!identityOnly && payload != null)
            {
                foreach (var store in payload.FrameStores ?? Array.Empty<string>())
                {
                    if (IdentityOnly(store))
                    {
                        identityOnly = true;
                        break;
                    }
                }
            }
            if (!identityOnly)
            {
                return message;
            }
            // If the payload cannot build an identity frame, or its IdentityFrame gives null, the
            // result is null instead of the full message. Otherwise the new message keeps the
            // original Type.
            var frame = payload?.IdentityFrame();
            return frame == null
                ? null
                : new Message { Type = message.Type, Payload = frame };
        }

        internal static bool MayBeNotified(string store, ActingSubject recipient, out string reason)
        {
            try
            {
                // The attribution statement is looked up under the person store itself, or else
                // under the id the name aliases to, falling back to the name as given.
                var owner = PersonReadRoute.ReadsAsPerson(store)
                    ? store
                    : ContractBrowseTree.StoreIdNamed(store) ?? store;
                var attribution = PersonReadRoute.Extensions?.Of<IReadAttributionExtension>(owner);
                if (attribution == null)
                {
                    reason = "person_store_statement_missing";
                    return false;
                }
                // Any refusal object for this recipient denies the notification. Each outcome,
                // including an exception, leaves a fixed code in reason.
                if (attribution.ReadRefusalFor(recipient) != null)
                {
                    reason = "person_store_refused";
                    return false;
                }
                reason = "allowed";
                return true;
            }
            catch (Exception)
            {
                reason = "person_store_statement_error";
                return false;
            }
        }

        /// <summary>
        /// Builds a new descriptor holding only Id, Database, Language and Version from the source;
        /// a null descriptor stays null.
        /// </summary>
        public static ItemDescriptor Identity(ItemDescriptor descriptor) => descriptor == null
            ? null
            : new ItemDescriptor
            {
                Id = descriptor.Id,
                Database = descriptor.Database,
                Language = descriptor.Language,
                Version = descriptor.Version
            };
    }

    public sealed class RealtimeConnectionRequest
    {
        public Func<bool> IsAuthorized { get; set; }

        public CsrfRequestFacts Csrf { get; set; }

        public BrowserIdentityFacts BrowserIdentity { get; set; }
    }

    public sealed class RealtimeGateError
    {
        public int StatusCode { get; set; }

        public string Description { get; set; }

        public bool SessionRevoked { get; set; }
    }

    public sealed class RealtimeSessionGateResult
    {
        public RealtimeGateError Error { get; set; }

        public EditSession Session { get; set; }

        public bool Revoked { get; set; }

        public IxrovikCookieInstruction BrowserIdentityCookie { get; set; }
    }
}
