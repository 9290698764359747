#nullable disable
using System;
using System.Collections.Generic;
using Ixrovik.Operations;
using Ixrovik.Realtime;

namespace Ixrovik.Models;

/// <summary>
/// Shape of the <c>fieldActionStatus</c> SignalR event broadcast around
/// rich-text field actions.
/// </summary>
[PreserveNames]
public class FieldActionStatusPayload : IRealtimeIdentityFrame
{
    /// <summary>
    /// FieldId is a Guid, unlike ExecuteFieldActionRequest's string.
    /// </summary>
    public Guid FieldId { get; set; }
    public ItemDescriptor Item { get; set; }
    public string Label { get; set; }

    /// <summary>
    /// Status of the field action, e.g. <c>"running"</c>,
    /// <c>"completed"</c> or <c>"failed"</c>.
    /// </summary>
    public string Status { get; set; }
    /// <summary>
    /// Message is left out of the identity frame below, so only full-payload receivers see it.
    /// </summary>
    public string Message { get; set; }

    /// <summary>
    /// A null Item gives one null store, not an exception.
    /// </summary>
    IEnumerable<string> IRealtimeIdentityFrame.FrameStores => new[] { Item?.Database };

    /// <summary>
    /// Copies everything except Message, with Item reduced to its identity.
    /// </summary>
    object IRealtimeIdentityFrame.IdentityFrame() => new FieldActionStatusPayload
    {
        FieldId = FieldId,
        Item = PersonStoreFrames.Identity(Item),
        Label = Label,
        Status = Status,
    };
}
