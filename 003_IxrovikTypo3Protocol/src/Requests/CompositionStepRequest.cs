using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Ixrovik.Typo3.Protocol.Requests
{
    /// <summary>
    /// One structural edit to a page's <c>tt_content</c> composition, device-wide in a language — post
    /// or move content on the page or inside a container, in any host column. A step names what
    /// changes (<see cref="Operation"/>) and where; nothing else is sent.
    /// </summary>
    /// <remarks>
    /// The write phase of the two-phase edit protocol (<c>IXROVIK-EDIT-PROTOCOL.md</c>): a plan is
    /// always read and gated first, and the device refuses any step whose <see cref="Expect"/> tokens
    /// do not match the live versions. <c>Side</c> is deliberately not modelled, as for every
    /// edit request.
    /// <para>
    /// <b>One step per call.</b> A "post" is one <see cref="Operation"/>-add step posting a content
    /// element in its final state; an atomic restructure (purpose-built wrapper) is one
    /// <see cref="Operation"/>-add step with <see cref="Type"/> = <c>"container"</c> plus one per child
    /// (<see cref="AddChild"/>); moving between columns is a single <see cref="Operation"/>-move step
    /// whose column encodes the destination. An add or a child removal carries the page's
    /// <see cref="Expect"/> token alone; a move adds the element's token, a remove each element's,
    /// and a paste the source's when one is given.
    /// </para>
    /// <para>
    /// Operation fields (mirroring the request envelope):
    /// <list type="bullet">
    /// <item><description><see cref="Column"/> — the host colPos: 0 Main, 100 Marginalia, 101 Sheet
    /// notes, 102 Footnotes (TYPO3); an <see cref="Operation"/>-move step accepts 200 or higher (the
    /// container-child ids the device serves and expects), each child bound to its container at the
    /// device.</description></item>
    /// <item><description><see cref="After"/> — the uid of the sibling it is placed after:
    /// <c>null</c> (omit) places it first.</description></item>
    /// <item><description><see cref="Type"/> — the CType, only for an <see cref="Operation"/>-add step
    /// (<c>text</c>, <c>textmedia</c>, <c>container</c>, …); omitted to create a translation or an ad-hoc
    /// container.</description></item>
    /// <item><description><see cref="Fields"/> — the final field values for the posting's mask, keyed
    /// by database column, the same atomic write as <see cref="LocalizeRequest.Fields"/>.</description></item>
    /// <item><description><see cref="Element"/> — the uid of the one element the
    /// <see cref="Operation"/>-move step places at <see cref="Column"/> after <see cref="After"/>.</description></item>
    /// <item><description><see cref="Elements"/> — the uids of the elements an
    /// <see cref="Operation"/>-remove step deletes whole; the device names the page's language
    /// translation of each, so pass the originals.</description></item>
    /// <item><description><see cref="Children"/> — the uids of the elements an
    /// <see cref="Operation"/>-remove step detaches from their container's slot — the children, not the
    /// container. The host container stays. Mutually exclusive with <see cref="Elements"/> and every
    /// neighbour field, like <see cref="Operation"/>-paste's source.</description></item>
    /// <item><description><see cref="Source"/> — the uid of the element an <see cref="Operation"/>-paste
    /// duplicates, for <see cref="Operation"/>-paste steps. A device-side duplicate: fields,
    /// relations, and workspace references copy, copies are always hidden, and the response reports
    /// the copy's fresh token. Mutually exclusive with <see cref="Elements"/>,
    /// <see cref="Element"/>, and CType (the device allocates those identifiers).</description></item>
    /// <item><description><see cref="Collection"/> — a container's <see cref="CollectionField"/>
    /// binding, for <c>container</c>-add steps and child removals. The device stores the direction
    /// and the layout on the container and derives each child's container parent and sorting on
    /// every read and write. Plain structural containers (tabs, accordions, carousels) and other
    /// posts never carry it.</description></item>
    /// </list>
    /// </para>
    /// </remarks>
    /// <param name="Page">TYPO3 page id (<c>pages</c>.uid) — the file identity shared with the read-back.</param>
    /// <param name="Language">TYPO3 sys_language_uid — a live language of the site. A
    /// non-default language names the translation the transaction is anchored in; the write
    /// is still device-wide.</param>
    /// <param name="Operation">What changes, like the file's at-rest <c>&lt;op&gt;</c>; one of the
    /// <c>*Operation</c> constants.</param>
    /// <param name="Expect">Element version tokens the device re-reads; every one must still match
    /// all languages; on a mismatch the write is refused (<c>conflict</c>) with the fresh
    /// element(s), or the conflicting file when the page token (first) mismatches. Required: the
    /// protocol forbids blindness.</param>
    /// <param name="Column">Host colPos; 0 Main, 100 Marginalia, 101 Sheet notes, 102 Footnotes for
    /// TYPO3 (others accepted devices-wide); an add step may also name 200 or higher (the
    /// container-child ids the device serves and expects) to post content into a container slot, or
    /// leave it null to post onto the page base column.</param>
    /// <param name="After">Sibling uid this is placed after; <c>null</c> places it first.</param>
    /// <param name="Type">CType for an add step.</param>
    /// <param name="Fields">Final field values for the posting's mask, keyed by database column.</param>
    /// <param name="Element">Element uid for a move step.</param>
    /// <param name="Elements">Root element uids for a remove step; the device deletes each with
    /// its whole language set.</param>
    /// <param name="Source">Source element uid for an <see cref="Operation"/>-paste step; the device
    /// duplicates its fields, relations, and workspace references to a fresh hidden copy
    /// at <paramref name="Column"/> after <paramref name="After"/>, and reports the copy's token as
    /// the single result.</param>
    /// <param name="Collection">A container's <see cref="CollectionField"/> binding, for a
    /// <c>container</c> add step.</param>
    /// <param name="Children">Child uids an <see cref="Operation"/>-remove step detaches from their
    /// container slots; mutually exclusive with <paramref name="Elements"/> and every
    /// neighbour field.</param>
    public sealed record CompositionStepRequest(
        long Page,
        int Language,
        string Operation,
        IReadOnlyList<string> Expect,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] CompositionColumn? Column = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? After = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Type = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyDictionary<string, JsonNode?>? Fields = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? Element = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<long>? Elements = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? Source = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] CollectionField? Collection = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<long>? Children = null)
    {
        /// <summary>An <see cref="Operation"/> that places a content element.</summary>
        public const string AddOperation = "add";
        /// <summary>An <see cref="Operation"/> that relocates an element.</summary>
        public const string MoveOperation = "move";
        /// <summary>An <see cref="Operation"/> that removes elements.</summary>
        public const string RemoveOperation = "remove";
        /// <summary>An <see cref="Operation"/> that duplicates an element.</summary>
        public const string PasteOperation = "paste";

        /// <summary>
        /// Builds an <see cref="Operation"/><c>"#add"</c> step posting a fresh content element — or,
        /// with <see cref="Fields"/> empty, a translation of an existing one, or an ad-hoc container
        /// with <see cref="Type"/> <c>container</c>.
        /// </summary>
        /// <param name="page">TYPO3 page id (<c>pages</c>.uid).</param>
        /// <param name="language">TYPO3 sys_language_uid — a live language of the site; a
        /// non-default one names the translation the transaction is anchored in, and the write is
        /// still device-wide.</param>
        /// <param name="column">Host colPos; <c>null</c> posts onto the page base column (0 Main,
        /// 100 Marginalia, 101 Sheet notes, 102 Footnotes for TYPO3).</param>
        /// <param name="after">Sibling uid this is placed after; <c>null</c> places it first.</param>
        /// <param name="type">CType of the posting; <c>null</c> creates a translation, or with
        /// <c>container</c> an ad-hoc container.</param>
        /// <param name="fields">Final field values for the posting's mask, keyed by database column;
        /// empty or <c>null</c> posts an empty shell.</param>
        /// <param name="pageToken">The page's last-read token — the file's write check against a stale plan.</param>
        public static CompositionStepRequest Add(
            long page,
            int language,
            CompositionColumn? column,
            long? after,
            string? type,
            IReadOnlyDictionary<string, JsonNode?>? fields,
            string pageToken)
            => new(
                page,
                language,
                AddOperation,
                new[] { pageToken },
                column,
                after,
                type,
                fields is { Count: > 0 } ? fields : null);

        /// <summary>
        /// Builds an <see cref="Operation"/><c>"#add"</c> step posting a child element that binds to
        /// <paramref name="collection"/> — the child's container parent and sorting are
        /// devised by the device, so no script writes them.
        /// </summary>
        /// <param name="page">TYPO3 page id (<c>pages</c>.uid).</param>
        /// <param name="language">TYPO3 sys_language_uid — see <see cref="Add"/>.</param>
        /// <param name="collection">The binding the child joins.</param>
        /// <param name="after">Sibling uid this is placed after; <c>null</c> places it first.</param>
        /// <param name="pageToken">The page's last-read token — the file's write check against a stale plan.</param>
        public static CompositionStepRequest AddChild(
            long page,
            int language,
            CollectionField collection,
            long? after,
            string pageToken)
            => new(
                page,
                language,
                AddOperation,
                new[] { pageToken },
                After: after,
                Collection: collection);

        /// <summary>
        /// Builds an <see cref="Operation"/><c>"#move"</c> step relocating <paramref name="element"/>
        /// to <paramref name="column"/> after <paramref name="after"/>.
        /// </summary>
        /// <param name="page">TYPO3 page id (<c>pages</c>.uid).</param>
        /// <param name="language">TYPO3 sys_language_uid — a live language of the site; the token
        /// checks span every language regardless, and the write is device-wide.</param>
        /// <param name="element">Element uid (<c>tt_content</c>.uid) to relocate.</param>
        /// <param name="column">Targeted host colPos: 0 Main, 100 Marginalia, 101 Sheet notes,
        /// 102 Footnotes for TYPO3 (others accepted devices-wide); 200 or higher only as
        /// container-child ids the device serves, each child bound to its container.</param>
        /// <param name="after">Sibling uid the element is placed after; <c>null</c> places it first.</param>
        /// <param name="pageToken">The page's last-read token — the file's write check against a stale plan.</param>
        /// <param name="elementToken">The element's last-read token.</param>
        public static CompositionStepRequest Move(
            long page,
            int language,
            long element,
            CompositionColumn column,
            long? after,
            string pageToken,
            string elementToken)
            => new(
                page,
                language,
                MoveOperation,
                new[] { pageToken, elementToken },
                column,
                after,
                Element: element);

        /// <summary>
        /// Builds an <see cref="Operation"/><c>"#remove"</c> step deleting the
        /// <paramref name="elements"/> whole: their records in every language.
        /// </summary>
        /// <param name="page">TYPO3 page id (<c>pages</c>.uid).</param>
        /// <param name="language">TYPO3 sys_language_uid — a live language of the site; the token
        /// checks span every language regardless, and the write is device-wide.</param>
        /// <param name="elements">Element uids (<c>tt_content</c>.uid) to remove; pass the originals, as the device
        /// names their language translations itself.</param>
        /// <param name="pageToken">The page's last-read token — the file's write check against a stale plan.</param>
        /// <param name="elementTokens">The elements' last-read tokens, in <paramref name="elements"/>' order.</param>
        public static CompositionStepRequest Remove(
            long page,
            int language,
            IReadOnlyList<long> elements,
            string pageToken,
            IReadOnlyList<string> elementTokens)
        {
            // The page token always comes first, followed by the element tokens in the same order
            // as the elements, so element tokens at positions 1 through n line up with uids at
            // positions 0 through n-1. For example, removing uids 41 and 57 sends the page token,
            // then 41's token, then 57's. The device treats the leading token as the page's, which
            // is why the page token is prepended rather than appended. Nothing checks that the two
            // lists are the same length, so the caller must keep them paired. An empty
            // elementTokens list leaves the page token alone.
            var expect = new[] { pageToken }.Concat(elementTokens).ToList();
            // Only Elements is set here. Children stays null, and the two are never both set by
            // these builders, because they select different kinds of removal: Elements deletes
            // each element with its whole language set, while Children detaches children from a
            // container slot.
            return new CompositionStepRequest(page, language, RemoveOperation, expect, Elements: elements);
        }

        /// <summary>
        /// Builds an <see cref="Operation"/><c>"#remove"</c> step detaching container
        /// <paramref name="children"/> from their collection <paramref name="collection"/>'s slot —
        /// the children survive and the container stays.
        /// </summary>
        /// <param name="page">TYPO3 page id (<c>pages</c>.uid).</param>
        /// <param name="language">TYPO3 sys_language_uid — a live language of the site; the token
        /// checks span every language regardless, and the write is device-wide.</param>
        /// <param name="collection">The slot binding — the host container.</param>
        /// <param name="children">Child element uids (<c>tt_content</c>.uid) to detach; <b>not</b> the
        /// container, whose fields and children stay.</param>
        /// <param name="pageToken">The page's last-read token — the file's write check against a stale plan.</param>
        public static CompositionStepRequest RemoveChildren(
            long page,
            int language,
            CollectionField collection,
            IReadOnlyList<long> children,
            string pageToken)
            => new(
                page,
                language,
                RemoveOperation,
                new[] { pageToken },
                Collection: collection,
                Children: children);

        /// <summary>
        /// Builds an <see cref="Operation"/><c>"#paste"</c> step duplicating
        /// <paramref name="source"/> to <paramref name="column"/> after <paramref name="after"/>.
        /// </summary>
        /// <param name="page">TYPO3 page id (<c>pages</c>.uid).</param>
        /// <param name="language">TYPO3 sys_language_uid — see <see cref="Add"/>.</param>
        /// <param name="source">Uid of the element to duplicate (<c>tt_content</c>.uid).</param>
        /// <param name="column">Target host column (0/100/101/102; 200+ for container children).</param>
        /// <param name="after">Sibling uid the copy is placed after; <c>null</c> places it first.</param>
        /// <param name="pageToken">The page's last-read token — the file's write check against a stale plan.</param>
        /// <param name="sourceToken">The source's last-read token, when the page token does not
        /// already witness it.</param>
        public static CompositionStepRequest Paste(
            long page,
            int language,
            long source,
            CompositionColumn column,
            long? after,
            string pageToken,
            string? sourceToken)
        {
            // When sourceToken is null, the step carries only the page token. This is the case
            // where the page token already covers the source, for instance when the source sits on
            // the same page. Passing a token makes the device also check the source's own version,
            // so a source changed since the plan was read refuses the paste instead of copying
            // stale content. Expect is never empty: the page token is always present.
            IReadOnlyList<string> expect = sourceToken is null
                ? new[] { pageToken }
                : new[] { pageToken, sourceToken };
            // Element, Elements and Type stay null because the device allocates the copy's
            // identifiers itself. Setting any of them alongside Source would mix neighbour fields
            // with the paste's source.
            return new CompositionStepRequest(
                page,
                language,
                PasteOperation,
                expect,
                column,
                after,
                Source: source);
        }
    }
}
