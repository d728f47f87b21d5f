using ExtensibleStorageExtension.SimpleXData;

namespace ZENBERA.Revit.TransientGraphics;

/// <summary>
/// Tags elements that only serve as transient graphics, so picks can skip them.
/// </summary>
[Schema("73F1DD02-B2BF-4594-BCA6-34E9C87FE464", "TransientGraphicsXData")]
public class TransientGraphicsXData : ISimpleXData
{
}
