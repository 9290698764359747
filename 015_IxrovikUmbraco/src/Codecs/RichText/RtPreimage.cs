using System;
using System.Collections.Generic;

namespace Ixrovik.Umbraco.Codecs.RichText;

/// <summary>
/// The stored markup held as the parsed preimage the stored serialization is replayed against:
/// its nodes, and the link spellings recorded in them.
/// </summary>
internal sealed class RtPreimage
{
  private RtPreimage(IReadOnlyList<RtNode> nodes) => Nodes = nodes;

  public IReadOnlyList<RtNode> Nodes { get; }

  /// <summary>The preimage of already parsed stored nodes.</summary>
  public static RtPreimage Of(IReadOnlyList<RtNode> storedNodes) => new(storedNodes);

  /// <summary>The preimage of stored markup. An empty or out-of-grammar store value resolves to no
  /// preimage.</summary>
  public static RtPreimage From(string storedMarkup, string storeId)
  {
    // An empty store value and unparseable stored markup both give the shared empty preimage, so
    // every node is then written without stored counterparts.
    if (string.IsNullOrEmpty(storedMarkup))
    {
      return None;
    }

    try
    {
      // Parsing uses the stored dialect; the store id is handed to the parser only.
      return new RtPreimage(RtParser.Parse(storedMarkup, RtDialect.Stored, storeId));
    }
    catch (UmbracoRichTextNotRepresentableException)
    {
      return None;
    }
  }

  /// <summary>
  /// The stored side's link spellings — the recorded bytes of every stored link tag in this fragment
  /// and its nested elements, keyed by its identity.
  /// </summary>
  public RtLinkSpellings TakeLinkSpellings() => RtLinkSpellings.From(Nodes);

  /// <summary>No preimage (an empty store value).</summary>
  public static RtPreimage None { get; } = new(Array.Empty<RtNode>());
}
