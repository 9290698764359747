/*
 * Delegate that creates a YAML item writer over a given TextWriter.
 */
using System.IO;

namespace Ixrovik.Content;

public delegate Ixrovik.Utils.Yaml.IYamlItemWriter YamlItemWriterFactory(TextWriter writer);
