using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Ixrovik.Operations
{
  /// <summary>
  /// Pure decisions for the guest visibility boundary: name(s) for set
  /// selection and string rules (no lock refresh, no networking), so the
  /// security boundary is fully specifiable without a host harness.
  /// </summary>
  internal static class GuestPresence
  {
    /// <summary>
    /// The one presence frame type; every other type is never deliverable
    /// to a guest recipient.
    /// </summary>
    public const string PresenceMessageType = "active-sessions";

    /// <summary>
    /// A session is a guest exactly when its identity says so (membership in
    /// the limited-preview role).
    /// </summary>
    public static bool IsGuest(EditSession session)
    {
      // Null sessions and sessions without a user are never guests.
      return session != null && session.User?.IsLimitedPreviewUser == true;
    }

    /// <summary>
    /// Whether the viewer's own session exists and is a guest. Never from the
    /// wire; the viewer's stored, authenticated user only.
    /// </summary>
    public static bool IsGuestViewer(IEnumerable<EditSession> sessions,
                                     string viewerUserName)
    {
      if (string.IsNullOrWhiteSpace(viewerUserName))
      {
        return false;
      }
      // The match goes through IsOwn, so it ignores case and refuses a blank session name.
      return (sessions ?? Enumerable.Empty<EditSession>())
        .Any(session => IsGuest(session) && IsOwn(session.User.Name, viewerUserName));
    }

    /// <summary>
    /// Case-insensitive identity set of the live guest sessions, one per
    /// distinct identity.
    /// </summary>
    public static ISet<string> GuestNames(IEnumerable<EditSession> sessions)
    {
      // Blank names are skipped, so they never add an empty identity to the set.
      return new HashSet<string>(
        (sessions ?? Enumerable.Empty<EditSession>())
        .Where(session => IsGuest(session) && !string.IsNullOrWhiteSpace(session.User.Name))
        .Select(session => session.User.Name),
        StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when the session presence is the viewer's own, matched
    /// case-insensitively.
    /// </summary>
    public static bool IsOwn(string sessionUserName, string viewerUserName)
    {
      return !string.IsNullOrWhiteSpace(sessionUserName)
        && string.Equals(sessionUserName, viewerUserName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Decides whether a relayed frame is deliverable to this recipient
    /// session (guest only), comparing the message type case-insensitively.
    /// </summary>
    public static bool IsPresenceFrameForGuest(string messageType,
                                               EditSession recipient)
    {
      // A non-guest recipient always gets false here, whatever the message type.
      return IsGuest(recipient)
        && string.Equals(messageType, PresenceMessageType,
                         StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Filters a presence payload to only the guest's own entries, whether
    /// the caller's serializer naturally produced <see cref="EditSessionSnapshot"/>
    /// values or a generic <see cref="JArray"/> (works without editing any
    /// existing caller). Unknown shapes yield an empty list, never the input.
    /// </summary>
    public static object OwnOnly(object payload, string guestUserName)
    {
      // Snapshot and JArray payloads are both filtered; every other shape falls through to an
      // empty list, so unrecognized data never reaches a guest.
      if (payload is IEnumerable<EditSessionSnapshot> snapshots)
      {
        return snapshots
          .Where(snapshot => snapshot != null && IsOwn(snapshot.User?.Name,
                                                       guestUserName))
          .ToList();
      }
      if (payload is JArray array)
      {
        // Entries are deep-cloned, so the filtered array shares no tokens with the caller's
        // payload. Non-object elements are dropped.
        return new JArray(
          array.OfType<JObject>()
            .Where(entry => IsOwn(NameOf(entry), guestUserName))
            .Select(entry => (JToken)entry.DeepClone()));
      }
      return new List<EditSessionSnapshot>();
    }

    /// <summary>
    /// Returns a name only when user.name is a JSON string; any other token type yields null, which
    /// IsOwn never treats as a match.
    /// </summary>
    private static string NameOf(JObject entry)
    {
      return (entry.GetValue("user", StringComparison.OrdinalIgnoreCase)
              is JObject user
              && user.GetValue("name", StringComparison.OrdinalIgnoreCase)?.Type
                == JTokenType.String)
        ? (string)user.GetValue("name", StringComparison.OrdinalIgnoreCase)
        : null;
    }
  }
}
