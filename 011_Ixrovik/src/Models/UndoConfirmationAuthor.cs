#nullable disable
using System;

namespace Ixrovik.Models;

/// <summary>
/// One person whose later change an undo would discard: who, what they did, and when.
/// </summary>
[PreserveNames]
public class UndoConfirmationAuthor
{
    public string User { get; set; }
    public string What { get; set; }
    public DateTime Date { get; set; }
}
