/*
 * Turns a set of objects with closed boundaries into a forest of CurveLoopGroup trees, and can
 * then flatten that forest into single-level groups, each an outer loop plus its holes. Grouping
 * sorts the objects by loop area, largest first, so a loop can only be nested under an earlier,
 * larger one. Each remaining largest object becomes a root and claims every loop inside it.
 * Flattening walks the trees and copies each chosen node with its direct children as leaf copies,
 * and the flags decide which nodes become groups and whether children are kept as holes.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.IFC;

using ZENBERA.Revit.Geometry;

namespace Landscape.Common.Services;

internal static class CurveLoopsGroupingService
{
    /// <summary>
    /// This method will order all items in discending order of area of the CurveLoops. Then loop through all items to nest any items inside the item that has the largest area.
    /// The largest areado not have a CurveLoop inside of it.
    /// </summary>
    public static List<CurveLoopGroup<T>> GroupByCurveLoop<T>(this IEnumerable<T> items, Func<T, CurveLoop> curveloop_getter) where T : class
    {
        // Example: A (area 100) contains B (area 40), B contains C (area 10), and D (area 5) lies
        // outside A. Sorting gives A, B, C, D, and grouping yields the roots A{B{C}} and D.
        var loopObjects = items.Select(x => (x, Area: ExporterIFCUtils.ComputeAreaOfCurveLoops(new[] { curveloop_getter(x) })))
                               .OrderByDescending(x => x.Area)
                               .Select(x => x.x)
                               .ToList();

        var result = new List<CurveLoopGroup<T>>();
        // Each pass removes at least the root it takes, so the loop ends once every object sits in
        // some tree.
        while(loopObjects.Count > 0)
        {
            var group = new CurveLoopGroup<T>(loopObjects[0]);
            result.Add(group);
            loopObjects.RemoveAt(0);
            group.TryAddingInnerGroups(ref loopObjects, 0, curveloop_getter);
        }

        return result;
    }
    public static List<CurveLoopGroup<T>> GetFlattenGroupByCurveLoop<T>(this IEnumerable<T> items, Func<T, CurveLoop> curveloop_getter) where T : class
    {
        var groups = items.GroupByCurveLoop(curveloop_getter);
        var result = new List<CurveLoopGroup<T>>();
        groups.ForEach(group => FlattenStep(group, ref result));
        return result;
    }
    /// <summary>
    /// Each visited group becomes an entry holding copies of its direct children with no deeper
    /// nesting. Recursion then continues only into children that have children of their own, so
    /// A{B{C}} yields A{B} and B{C}. A leaf root such as D still yields an entry with no inner
    /// groups.
    /// </summary>
    internal static void FlattenStep<T>(CurveLoopGroup<T> group, ref List<CurveLoopGroup<T>> result) where T : class
    {
        var flattenGroup = new CurveLoopGroup<T>(group.MainLoopObject);
        flattenGroup.InnerGroups.AddRange(group.InnerGroups.Select(x => new CurveLoopGroup<T>(x.MainLoopObject)));
        result.Add(flattenGroup);
        foreach (var innerGroup in group.InnerGroups.Where(innerGroup => innerGroup.InnerGroups.Count > 0).ToArray())
        {
            FlattenStep(innerGroup, ref result);
        }
    }


    /// <summary>
    /// This method will order all items in discending order of area of the CurveLoops. Then loop through all items to nest any items inside the item that has the largest area.
    /// The largest areado not have a CurveLoop inside of it.
    /// </summary>
    public static List<CurveLoopGroup<T>> GroupByCurveLoop<T>(this IEnumerable<T> items, Func<T, IEnumerable<Curve>> curveloop_getter) where T : class
    {
        // Taking the absolute value ranks loops of either orientation together, whatever sign the
        // approximate area carries.
        var loopObjects = items.OrderByDescending(x => Math.Abs(curveloop_getter(x).CalculateApproximateArea())).ToList();

        var result = new List<CurveLoopGroup<T>>();
        while (loopObjects.Count > 0)
        {
            var group = new CurveLoopGroup<T>(loopObjects[0]);
            result.Add(group);
            loopObjects.RemoveAt(0);
            group.TryAddingInnerGroups(ref loopObjects, 0, curveloop_getter);
        }

        return result;
    }

    public static List<CurveLoopGroup<T>> GetFlattenGroupByCurveLoop<T>(this IEnumerable<T> items, Func<T, CurveLoop> curveloop_getter, bool isAllowCreateHole = true, bool isAllowCreateNewGroupFromHoleBoundary = false) where T : class
    {
        var groups = items.GroupByCurveLoop(curveloop_getter);
        var result = new List<CurveLoopGroup<T>>();
        groups.ForEach(group => FlattenStep(group, ref result, isAllowCreateHole, isAllowCreateNewGroupFromHoleBoundary));
        return result;
    }

    public static List<CurveLoopGroup<T>> GetFlattenGroupByCurveLoop<T>(this IEnumerable<T> items, Func<T, IEnumerable<Curve>> curveloop_getter, bool isAllowCreateHole = true, bool isAllowCreateNewGroupFromHoleBoundary = false) where T : class
    {
        var groups = items.GroupByCurveLoop(curveloop_getter);
        var result = new List<CurveLoopGroup<T>>();
        groups.ForEach(group => FlattenCurvesStep(group, ref result, isAllowCreateHole, isAllowCreateNewGroupFromHoleBoundary));
        return result;
    }


    /// <summary>
    /// Three cases, traced for A{B{C}}. With isAllowCreateHole false, every node becomes its own
    /// hole-free group, giving A, B, C. With holes allowed and
    /// isAllowCreateNewGroupFromHoleBoundary true, each child is kept as a hole and is also
    /// flattened into its own group, giving A{B}, B{C}, C. With holes allowed and that flag false,
    /// children are only holes and recursion skips to the grandchildren, the islands inside the
    /// holes, giving A{B}, C.
    /// </summary>
    internal static void FlattenStep<T>(CurveLoopGroup<T> group, ref List<CurveLoopGroup<T>> result, bool isAllowCreateHole, bool isAllowCreateNewGroupFromHoleBoundary) where T : class
    {
        var flattenGroup = new CurveLoopGroup<T>(group.MainLoopObject);
        result.Add(flattenGroup);

        

        if (!isAllowCreateHole)
        {
            foreach (var innerGroup in group.InnerGroups)
            {
                FlattenStep(innerGroup, ref result, isAllowCreateHole, isAllowCreateNewGroupFromHoleBoundary);
            }
            return;
        }
        flattenGroup.InnerGroups.AddRange(group.InnerGroups.Select(x => new CurveLoopGroup<T>(x.MainLoopObject)));
        
        if (isAllowCreateNewGroupFromHoleBoundary)
        {
            foreach (var innerGroup in group.InnerGroups)
            {
                FlattenStep(innerGroup, ref result, isAllowCreateHole, isAllowCreateNewGroupFromHoleBoundary);
            }
        }
        else
        {
            foreach (var innerGroup in group.InnerGroups)
            {
                foreach (var innerInnerGroup in innerGroup.InnerGroups)
                {
                    FlattenStep(innerInnerGroup, ref result, isAllowCreateHole, isAllowCreateNewGroupFromHoleBoundary);
                }
            }
        }
    }
    /// <summary>
    /// Repeats FlattenStep's three cases for trees built from curve sequences, and recurses only
    /// through itself.
    /// </summary>
    internal static void FlattenCurvesStep<T>(CurveLoopGroup<T> group, ref List<CurveLoopGroup<T>> result, bool isAllowCreateHole, bool isAllowCreateNewGroupFromHoleBoundary) where T : class
    {
        var flattenGroup = new CurveLoopGroup<T>(group.MainLoopObject);
        result.Add(flattenGroup);



        if (!isAllowCreateHole)
        {
            foreach (var innerGroup in group.InnerGroups)
            {
                FlattenCurvesStep(innerGroup, ref result, isAllowCreateHole, isAllowCreateNewGroupFromHoleBoundary);
            }
            return;
        }
        flattenGroup.InnerGroups.AddRange(group.InnerGroups.Select(x => new CurveLoopGroup<T>(x.MainLoopObject)));

        if (isAllowCreateNewGroupFromHoleBoundary)
        {
            foreach (var innerGroup in group.InnerGroups)
            {
                FlattenCurvesStep(innerGroup, ref result, isAllowCreateHole, isAllowCreateNewGroupFromHoleBoundary);
            }
        }
        else
        {
            foreach (var innerGroup in group.InnerGroups)
            {
                foreach (var innerInnerGroup in innerGroup.InnerGroups)
                {
                    FlattenCurvesStep(innerInnerGroup, ref result, isAllowCreateHole, isAllowCreateNewGroupFromHoleBoundary);
                }
            }
        }
    }
}
