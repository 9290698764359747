/*
 * Writes one publish target status as a JSON object. Fixed fields are always written, optional
 * fields only when set, and capability flags as an array of short names.
 */
using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Operations
{
  using System.Text.Json;

  internal static class PublishTargetWire
  {
    internal static void Write(Utf8JsonWriter writer, PublishItemService.PublishTargetStatusInfo target)
    {
      writer.WriteStartObject();
      writer.WriteString("name", target.Name);
      writer.WriteString("targetDatabase", target.TargetDatabase);
      writer.WriteString("status", target.Status);
      writer.WriteString("message", target.Message);
      writer.WriteBoolean("available", target.Available);
      // unavailableReason and note are left out when blank, and publishesEveryLocale when false,
      // so readers must treat a missing field as the default.
      if (!string.IsNullOrWhiteSpace(target.UnavailableReason))
      {
        writer.WriteString("unavailableReason", target.UnavailableReason);
      }

      if (target.PublishesEveryLocale)
      {
        writer.WriteBoolean("publishesEveryLocale", true);
      }

      if (!string.IsNullOrWhiteSpace(target.Note))
      {
        writer.WriteString("note", target.Note);
      }

      // Each set flag adds its name in a fixed order. Publish|RelatedItems writes
      // ["publish","related"], and no flags writes an empty array.
      writer.WriteStartArray("capabilities");
      if ((target.Capabilities & Ixrovik.Content.PublishCapabilities.Publish) != 0)
      {
        writer.WriteStringValue("publish");
      }

      if ((target.Capabilities & Ixrovik.Content.PublishCapabilities.Unpublish) != 0)
      {
        writer.WriteStringValue("unpublish");
      }

      if ((target.Capabilities & Ixrovik.Content.PublishCapabilities.SmartPublish) != 0)
      {
        writer.WriteStringValue("smart");
      }

      if ((target.Capabilities & Ixrovik.Content.PublishCapabilities.RelatedItems) != 0)
      {
        writer.WriteStringValue("related");
      }

      writer.WriteEndArray();
      writer.WriteEndObject();
    }
  }
}
