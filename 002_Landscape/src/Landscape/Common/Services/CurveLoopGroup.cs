/*
 * Builds a containment tree of boundary loops. Each node holds one caller object, and
 * TryAddingInnerGroups takes from a shared list every later candidate whose loop lies inside the
 * node's loop. It removes that candidate from the list and recurses, so loops nested further in
 * form deeper levels. Both overloads run the same algorithm: one reads a CurveLoop from each
 * object through the supplied function, the other a plain curve sequence.
 */
using Autodesk.Revit.DB;

using ZENBERA.Revit.Geometry;
using ZENBERA.Revit.Geometry.LoopsBoolean;

namespace Landscape.Common.Services;
internal class CurveLoopGroup<TLoop> where TLoop : class
{
    public TLoop MainLoopObject { get; private set; }

    public List<CurveLoopGroup<TLoop>> InnerGroups { get; private set; } = new();

    public CurveLoopGroup(TLoop mainLoopObject)
    {
        MainLoopObject = mainLoopObject;
    }

    /// <summary>
    /// Walks the candidates from startSearchingIndex and tests the start point of each candidate
    /// curve in turn against this node's loop. Outside rejects the candidate and Inside nests it.
    /// Any other result moves on to the next curve, so a candidate with no decisive point stays in
    /// the list.
    /// </summary>
    public void TryAddingInnerGroups(ref List<TLoop> loopObjects, int startSearchingIndex, Func<TLoop, CurveLoop> curveloopFunction)
    {
        var curveloop = curveloopFunction.Invoke(MainLoopObject); //Original boundaries loop
        for (int i = startSearchingIndex; i < loopObjects.Count; i++)
        {
            var loopObject = loopObjects[i];
            foreach (var storedCurve in curveloopFunction.Invoke(loopObject))
            {
                var relativePosition = storedCurve.GetEndPoint(0).PointLocationInCurveLoop(curveloop);
                if(relativePosition == Loop.PointLocation.Outside)
                {
                    break;
                }
                if(relativePosition == Loop.PointLocation.Inside)
                {
                    var curveLoopGroup = new CurveLoopGroup<TLoop>(loopObject);
                    InnerGroups.Add(curveLoopGroup);
                    loopObjects.RemoveAt(i);

                    // The child starts searching at i because the entries after the removed one
                    // have shifted into that slot, and the entries before i were already tested
                    // against this node and left in place.
                    curveLoopGroup.TryAddingInnerGroups(ref loopObjects, i, curveloopFunction);
                    // Steps back so the loop's increment lands on index i again, which now holds
                    // the next unchecked candidate after the child's own removals.
                    i--;
                    break;
                }
            }
        }
    }
    /// <summary>
    /// Same walk as the CurveLoop overload, except that the node's loop is the curve sequence
    /// returned by curvesFunction.
    /// </summary>
    public void TryAddingInnerGroups(ref List<TLoop> loopObjects, int startSearchingIndex, Func<TLoop, IEnumerable<Curve>> curvesFunction)
    {
        var curveloop = curvesFunction.Invoke(MainLoopObject); //Original boundaries loop
        for (int i = startSearchingIndex; i < loopObjects.Count; i++)
        {
            var loopObject = loopObjects[i];
            foreach (var storedCurve in curvesFunction.Invoke(loopObject))
            {
                var relativePosition = storedCurve.GetEndPoint(0).PointLocationInCurveLoop(curveloop);
                if (relativePosition == Loop.PointLocation.Outside)
                {
                    break;
                }
                if (relativePosition == Loop.PointLocation.Inside)
                {
                    var curveLoopGroup = new CurveLoopGroup<TLoop>(loopObject);
                    InnerGroups.Add(curveLoopGroup);
                    loopObjects.RemoveAt(i);

                    curveLoopGroup.TryAddingInnerGroups(ref loopObjects, i, curvesFunction);
                    i--;
                    break;
                }
            }
        }
    }
}
