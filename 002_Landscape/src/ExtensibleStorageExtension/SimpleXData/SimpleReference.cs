namespace ExtensibleStorageExtension.SimpleXData;

/// <summary>
/// A stored reference to an element of the document or of a linked document.
/// </summary>
public class SimpleReference
{
    /// <summary>
    /// The link instance's unique id, or null for an element of the document itself.
    /// </summary>
    public string LinkInstanceUniqueId { get; set; }

    public string ElementUniqueId { get; set; }
}
