/*
 * Delegate that creates a YAML item reader over a given TextReader.
 */
using System.IO;

namespace Ixrovik.Content;

public delegate Ixrovik.Utils.Yaml.IYamlItemReader YamlItemReaderFactory(TextReader reader);
