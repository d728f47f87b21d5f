namespace Landscape.Contours;

/// <summary>
/// The text type of new contour labels.
/// </summary>
internal class CreateContourLabelSettings
{
    public string TextTypeUniqueId { get; set; }
}
