using System;
using System.IO;
using Ixrovik.Content;
using Ixrovik.Hosting;

namespace Ixrovik.Utils.Yaml;

/// <summary>
/// Opens YAML item documents. Serialisation is kernel-owned; without a composed
/// kernel, writing falls back to the built-in writer.
/// </summary>
public static class YamlItemDocuments
{
    /// <summary>
    /// Reading always needs the native serializer; there is no built-in fallback for readers.
    /// </summary>
    public static IYamlItemReader OpenReader(TextReader reader)
    {
        if (reader == null)
            throw new ArgumentNullException(nameof(reader));

        return NativeAdapterAccess.Create<YamlItemReaderFactory>(
            "Native YAML item serialization")(reader);
    }

    public static IYamlItemWriter OpenWriter(TextWriter writer)
    {
        if (writer == null)
            throw new ArgumentNullException(nameof(writer));

        // Without a composed kernel, only writing falls back to the built-in writer.
        if (!KernelAvailability.IsComposed)
            return new RainbowYamlItemWriter(writer);

        return NativeAdapterAccess.Create<YamlItemWriterFactory>(
            "Native YAML item serialization")(writer);
    }
}
