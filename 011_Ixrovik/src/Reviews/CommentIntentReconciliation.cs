using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Extensions.Comments;

namespace Ixrovik.Reviews
{
    /// <summary>
    /// Matches open comment intents (postings whose answer was lost) with the comments a listing
    /// holds. A candidate of an intent is a comment that was not there before the posting, is tied to
    /// no local row, and has the intent's author, parent and field.
    /// </summary>
    public static class CommentIntentReconciliation
    {
        /// <summary>The listed comments that could be the one the intent posted, oldest first.</summary>
        public static IEnumerable<NativeComment> CandidatesOf(OpenCommentIntent intent, IEnumerable<NativeComment> listing, ISet<string> known)
        {
            if (intent == null || listing == null) return Enumerable.Empty<NativeComment>();
            var request = intent.Request;
            return listing
                .Where(item => item != null
                    && !intent.BeforeSet.Contains(item.NativeId)
                    && (known == null || !known.Contains(item.NativeId))
                    && string.Equals(item.CreatedBy.Person?.SubjectId, request.AuthorSubjectId, StringComparison.Ordinal)
                    && string.Equals(item.ParentNativeId, request.ParentNativeId, StringComparison.Ordinal)
                    && Equals(item.Field, request.Field))
                .OrderBy(item => item.CreatedAt)
                .ToList();
        }

        /// <summary>
        /// An intent is adopted by its candidate when that is its only candidate whose body is the
        /// body sent and no other intent's body matches it too. The candidates of every intent not
        /// adopted are withheld, so they are not imported as comments of their own while the intent
        /// is open.
        /// </summary>
        public static CommentReconciliation Plan(IEnumerable<OpenCommentIntent> intents, IReadOnlyList<NativeComment> listing, ISet<string> known)
        {
            var open = (intents ?? Enumerable.Empty<OpenCommentIntent>()).Where(intent => intent != null).ToList();
            if (open.Count == 0 || listing == null || listing.Count == 0) return CommentReconciliation.None;

            var candidates = open.ToDictionary(intent => intent.Id, intent => CandidatesOf(intent, listing, known).ToList());
            var matches = open.ToDictionary(intent => intent.Id, intent => candidates[intent.Id]
                .Where(item => NativeCommentBodies.SameAsSent(intent.Request.BodyParts, item.Body))
                .ToList());
            var claims = matches.Values
                .SelectMany(items => items.Select(item => item.NativeId))
                .GroupBy(id => id, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal);

            var adoptions = new Dictionary<Guid, NativeComment>();
            foreach (var intent in open)
            {
                var matched = matches[intent.Id];
                if (matched.Count == 1 && claims[matched[0].NativeId] == 1)
                    adoptions[intent.Id] = matched[0];
            }

            var adopted = new HashSet<string>(adoptions.Values.Select(item => item.NativeId), StringComparer.Ordinal);
            var withheld = new HashSet<string>(StringComparer.Ordinal);
            foreach (var intent in open.Where(intent => !adoptions.ContainsKey(intent.Id)))
            {
                foreach (var item in candidates[intent.Id])
                {
                    if (!adopted.Contains(item.NativeId)) withheld.Add(item.NativeId);
                }
            }
            return new CommentReconciliation(adoptions, withheld);
        }
    }
}
