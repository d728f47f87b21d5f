using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace DA.WPF;

/// <summary>
/// Items by their point in plan: Get finds the item added at the same X and Y within a tolerance, whatever the Z.
/// </summary>
public class XYDictionary<T> where T : class
{
    private const double tolerance = 0.00001;

    // Cells as wide as the tolerance, so a match lies in the point's cell or in one of its eight neighbours.
    private readonly Dictionary<(long, long), List<(XYZ point, T item)>> cells = new Dictionary<(long, long), List<(XYZ, T)>>();

    private static (long x, long y) Cell(XYZ p) => ((long)Math.Floor(p.X / tolerance), (long)Math.Floor(p.Y / tolerance));

    public void Add(XYZ point, T item)
    {
        var cell = Cell(point);
        if (!cells.TryGetValue(cell, out var items))
            cells[cell] = items = new List<(XYZ, T)>();
        items.Add((point, item));
    }

    /// <returns>An item added at the point in plan, or null.</returns>
    public T Get(XYZ point)
    {
        var (x, y) = Cell(point);
        for (var i = x - 1; i <= x + 1; i++)
            for (var j = y - 1; j <= y + 1; j++)
                if (cells.TryGetValue((i, j), out var items))
                    foreach (var (p, item) in items)
                        if (Math.Abs(p.X - point.X) <= tolerance && Math.Abs(p.Y - point.Y) <= tolerance)
                            return item;
        return null;
    }
}
