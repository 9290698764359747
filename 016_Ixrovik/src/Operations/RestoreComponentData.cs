namespace Ixrovik.Operations;

/// <summary>
/// Models some informations needed to later restore a removed component from a page.
/// </summary>
public class RestoreComponentData
{
    /// <summary>
    /// The placeholder key the component placed at.
    /// </summary>
    public string PlaceholderKey { get; set; }

    /// <summary>
    /// The index of the component at the moment of removal.
    /// </summary>
    public int PlaceholderIndex { get; set; }
    public string ComponentTypeId { get; set; }

    /// <summary>
    /// The removed component's datasource items, serialized.
    /// </summary>
    public string SerializedDatasourceItems { get; set; }

    /// <summary>
    /// The item whose layout held the component; null where that is the page itself.
    /// </summary>
    public Guid? LayoutItemId { get; set; }
    public Guid? LayoutFieldId { get; set; }
    public string ComponentParameters { get; set; }

    /// <summary>
    /// The removed rendering's definition as the layout field stored it.
    /// </summary>
    public string SerializedRenderingDefinition { get; set; }
}
