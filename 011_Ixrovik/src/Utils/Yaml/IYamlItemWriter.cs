/*
 * Writes YAML maps and list items; indentation is raised and lowered only by explicit calls.
 */
namespace Ixrovik.Utils.Yaml;

public interface IYamlItemWriter
{
    void WriteMap(string key);
    void WriteMap(string key, string value);
    void WriteBeginListItem(string key, string value);
    void IncreaseIndent();
    void DecreaseIndent();
}
