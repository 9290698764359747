using Ixrovik.Extensions.Preview;

namespace Ixrovik.PersonPreview;

// The guest's preview binding recovered from their review cookie. `Guest`
// null with `Refusal` null is the ordinary no-cookie case - the caller
// falls through to normal, unauthenticated preview. `Refusal` is set when
// a cookie IS present but its binding no longer resolves (revoked
// assignment, stale preview key, withdrawn person preview): the caller
// must serve an explicit refusal rather than silently granting the bare,
// editing-audience-only preview that draft content is never meant for.
internal sealed record PreviewReviewGuestScope(PersonPreviewReviewGuest? Guest, PreviewRefusal? Refusal);
