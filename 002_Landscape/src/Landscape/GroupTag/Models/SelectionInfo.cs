using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Landscape.GroupTag.Models;

/// <summary>
/// What a group tag pick collected: the start planting, one entry per path segment (its start
/// point and the plantings it crossed, in path order), the path's last point and the tag location.
/// </summary>
internal class SelectionInfo
{
    public FamilyInstance StartFamilyInstance { get; set; }
    public List<(XYZ, List<FamilyInstance>?)> SelectedItems;
    public XYZ LastPoint { get; set; }
    public XYZ TagLocation { get; set; }

    public bool IsInSelection(FamilyInstance familyInstance) => GetFamilyInstances().Any(x => x.Id == familyInstance.Id);

    /// <summary>
    /// The start planting first, then the crossed ones in path order.
    /// </summary>
    public IList<FamilyInstance> GetFamilyInstances()
        => new[] { StartFamilyInstance }.Concat(SelectedItems?.SelectMany(x => x.Item2 ?? new()) ?? []).ToList();

    public XYZ GetLastFamilyLocation() => (GetFamilyInstances().Last().Location as LocationPoint)?.Point;
}
