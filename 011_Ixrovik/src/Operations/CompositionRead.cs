using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Operations;

/// <summary>
/// The placements one composition resolution reads, in slot order, each with its capacity.
/// </summary>
public sealed class CompositionRead
{
    private readonly Func<string, int?> _capacityOf;
    private readonly Func<string, string> _settingsOf;

    // Slot order preserved, slot names folded: slot identity is case-insensitive and the
    // first name wins. Placements keep their order within the slot.
    private readonly List<KeyValuePair<string, List<string>>> _slots =
        new List<KeyValuePair<string, List<string>>>();

    private readonly Dictionary<string, int?> _capacities =
        new Dictionary<string, int?>(StringComparer.OrdinalIgnoreCase);

    public CompositionRead(
        IEnumerable<KeyValuePair<string, IEnumerable<string>>> slots,
        Func<string, int?> capacityOf = null,
        Func<string, string> settingsOf = null)
    {
        if (slots == null)
        {
            throw new ArgumentNullException(nameof(slots));
        }
        _capacityOf = capacityOf ?? (_ => null);
        _settingsOf = settingsOf ?? (_ => null);
        foreach (var slot in slots)
        {
            if (string.IsNullOrWhiteSpace(slot.Key))
            {
                continue;
            }

            var existing = _slots.FirstOrDefault(candidate => SameSlot(candidate.Key, slot.Key));
            var placements = existing.Value;
            if (placements == null)
            {
                placements = new List<string>();
                _slots.Add(new KeyValuePair<string, List<string>>(slot.Key, placements));
            }
            foreach (var id in slot.Value ?? Enumerable.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(id))
                {
                    placements.Add(id);
                }
            }
        }
    }

    /// <summary>What Delivery reports as the whole picture's own composition.</summary>
    public static CompositionRead Of(CompositionView view)
    {
        if (view == null)
        {
            throw new ArgumentNullException(nameof(view));
        }
        return new CompositionRead(
            view.Slots.Select(slot => new KeyValuePair<string, IEnumerable<string>>(
                slot.Key,
                slot.Components.Select(component => component.InstanceKey))),
            key => view.Slot(key)?.Capacity,
            id => view.Placements.FirstOrDefault(placement => SameComponent(placement.InstanceKey, id))?.SettingsRevision);
    }

    /// <summary>The settings revision of a component placed here, or null when it is not placed.</summary>
    public string SettingsOf(string id) => SlotOf(id) != null ? _settingsOf(id) : null;

    /// <summary>The slots this read knows of, in order.</summary>
    public IEnumerable<string> Slots => _slots.Select(slot => slot.Key);

    public string SlotKey(string slot) => _slots.FirstOrDefault(candidate => SameSlot(candidate.Key, slot)).Key;

    public bool HasSlot(string slot) => Placements(slot) != null;

    /// <summary>
    /// What these placements become with one component spliced into one slot: everything
    /// else unmoved, the newcomer at the position (clamped to the ends).
    /// </summary>
    public CompositionRead Inserted(string slot, int position, string id)
    {
        var slots = _slots.Select(candidate =>
            {
                var placements = candidate.Value.ToList();
                if (SameSlot(candidate.Key, slot))
                {
                    placements.Insert(Math.Max(0, Math.Min(position, placements.Count)), id);
                }
                return new KeyValuePair<string, IEnumerable<string>>(candidate.Key, placements);
            })
            .ToList();
        return new CompositionRead(slots, Capacity, _settingsOf);
    }

    public int? Capacity(string slot)
    {
        if (!_capacities.TryGetValue(slot, out var capacity))
        {
            _capacities[slot] = capacity = _capacityOf(slot);
        }
        return capacity;
    }

    public IReadOnlyList<string> Placements(string slot) =>
        _slots.FirstOrDefault(candidate => SameSlot(candidate.Key, slot)).Value;

    public string SlotOf(string id) =>
        _slots.FirstOrDefault(candidate => candidate.Value.Any(placement => SameComponent(placement, id))).Key;

    public static bool SameSlot(string a, string b) =>
        a != null && b != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Does this stored id and this replayed id name the same component: equal ignoring
    /// case, or the same Guid however it is spelled.
    /// </summary>
    public static bool SameComponent(string a, string b)
    {
        if (a == null || b == null)
        {
            return false;
        }
        if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        return Guid.TryParse(a, out var left) && Guid.TryParse(b, out var right) && left == right;
    }
}

public sealed class CompositionVerdict
{
    private CompositionVerdict(int position, string refusal)
    {
        Position = position;
        Refusal = refusal;
    }

    public int Position { get; }
    public string Refusal { get; }
    public bool Refused => Refusal != null;

    public static CompositionVerdict At(int position) => new CompositionVerdict(position, null);

    public static CompositionVerdict No(string refusal) => new CompositionVerdict(0, refusal);
}
