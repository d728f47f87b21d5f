/*
 * Runs as a manual-transaction command that checks the add-in version, calls one geometry test
 * routine and shows any exception in a message box. The other members are test harnesses. Some
 * build closed loops from point lists, pass them to the loop-boolean service or to loop splitting,
 * and write the resulting nodes to a text file. Others ask the user to pick elements and draw
 * detail or model curves from the results. A shadow group turns each solid or mesh triangle into a
 * short extrusion along the sun direction, unions the pieces, and extracts a base face with
 * ExtrusionAnalyzer. The nested curve tessellator splits tessellated points wherever the turning
 * direction flips, then thins each run to a deviation tolerance.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ZENBERA.Revit.Geometry;
using ZENBERA.Revit.Geometry.LoopsBoolean;
using ZENBERA.Revit.ShadowFinder;
using ZENBERA.Revit.TransientGraphics;
using System.Timers;
using LoopsBoolean = ZENBERA.Revit.Geometry.LoopsBoolean;
using MessageBox = System.Windows.MessageBox;

namespace Landscape.Testing;

[Transaction(TransactionMode.Manual)]
public class CmdTestEdge : IExternalCommand
{
    /// <summary>
    /// Interval is 1000 ms; Timer_Elapsed only stops this timer.
    /// </summary>
    readonly System.Timers.Timer timer = new System.Timers.Timer(1000);
    /// <summary>
    /// Windows Forms timer that raises Tick on the UI thread. IdlingTest sets its interval and
    /// handler, the Idling handler restarts it, and every Tick stops it, so it fires at most once
    /// per start.
    /// </summary>
    readonly System.Windows.Forms.Timer windowTimer = new System.Windows.Forms.Timer();
    /// <summary>
    /// Small window created by IdlingTest; WindowTimer_Tick writes the counter into its title, and
    /// the Idling handler unsubscribes once it is null or no longer visible.
    /// </summary>
    System.Windows.Window window;
    /// <summary>
    /// 1000 ticks of 100 ns each, that is 0.1 millisecond.
    /// </summary>
    readonly TimeSpan timeSpan = new TimeSpan(1000);
    /// <summary>
    /// Counter shown in the window title. It wraps after passing 1,000,000: at 1,000,001 it is
    /// reset to 0 and then incremented to 1.
    /// </summary>
    long number = 0;
    /// <summary>
    /// Captured once, when the command object is constructed.
    /// </summary>
    readonly DateTime previousTime = DateTime.Now;
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // The command stops with Failed before any geometry work when the version check rejects
        // the running application.
        if (!AppInfo.CheckVersion(commandData.Application, true))
            return Result.Failed;

        var uiapp = commandData.Application;
        var uidoc = uiapp.ActiveUIDocument;

        var app = uiapp.Application;
        var doc = uidoc.Document;
        // Any exception from the test routine is reported with its stack trace, and the command
        // still returns Succeeded; each routine opens and commits its own transactions.
        try
        {
            LoopBoolean_Union2(uiapp);
        }
        catch (Exception e)
        {
            MessageBox.Show(e.Message + "\n" + e.StackTrace);
        }
        return Result.Succeeded;
    }

    /// <summary>
    /// Cuts a loop set with a small rectangle and dumps the resulting loops' nodes to a text file.
    /// </summary>
    public void LoopBoolean_Union2(UIApplication uiapp)
    {
        // Outer 6 x 6 square. Each point list repeats its first point at the end so that
        // consecutive pairs close the loop: 5 points give 4 edges. The shoelace sum gives −72, so
        // this loop runs clockwise.
        var points1 = new List<XYZ>
        {
            new XYZ(0, 0, 0),
            new XYZ(0, 6, 0),
            new XYZ(6, 6, 0),
            new XYZ(6, 0, 0),
            new XYZ(0, 0, 0),
        };
        // Inner square from 1 to 5, listed counterclockwise (shoelace sum +32), the opposite
        // winding to the outer square.
        var points2 = new List<XYZ>
        {
            new XYZ(1, 1, 0),
            new XYZ(5, 1, 0),
            new XYZ(5, 5, 0),
            new XYZ(1, 5, 0),
            new XYZ(1, 1, 0),
        };
        // Rectangle x 2..3, y −1..1. It crosses the outer square's bottom edge at y = 0, and its
        // top edge from (2,1) to (3,1) lies on the inner square's bottom edge at y = 1.
        var points3 = new List<XYZ>
        {
            new XYZ(2, 1, 0),
            new XYZ(3, 1, 0),
            new XYZ(3, -1, 0),
            new XYZ(2, -1, 0),
            new XYZ(2, 1, 0),
        };
        // Builds one bounded line per consecutive point pair; Count − 1 lines because the last
        // point duplicates the first.
        var loop1 = new LoopsBoolean.Loop
            (Enumerable.Range(0, points1.Count - 1).Select(i => Line.CreateBound(points1[i], points1[i + 1]))
            .ToList());

        var loop2 = new LoopsBoolean.Loop
            (Enumerable.Range(0, points2.Count - 1).Select(i => Line.CreateBound(points2[i], points2[i + 1]))
            .ToList());

        var loop3 = new LoopsBoolean.Loop
            (Enumerable.Range(0, points3.Count - 1).Select(i => Line.CreateBound(points3[i], points3[i + 1]))
            .ToList());

        // The first array is the set being cut (outer square plus inner square) and the second
        // holds the cutting rectangle.
        var res = LoopsBooleanService.Cut(new LoopsBoolean.Loop[] { loop1, loop2 }, new LoopsBoolean.Loop[] { loop3 });

        // Accumulates a numbered block per result loop: the number, a separator, one node per
        // line, then two blank lines.
        string direction = string.Empty;
        int loopNumber = 0;
        foreach (var loop in res)
        {
            var nodesText = string.Join("\n", loop.GetAllNodes().Select(x => x.ToString()));
            loopNumber++;
            direction += loopNumber.ToString() + "==========\n" + nodesText + "\n\n\n";
        }
        // Overwrites the same fixed output file every run, so only the latest test's loops are
        // kept.
        File.WriteAllText("C:\\Test\\Loop.txt", direction);
    }

    /// <summary>
    /// Unions two loops with six others that share vertices, overlap along edges or sit inside one
    /// another, then dumps the result.
    /// </summary>
    public void LoopBoolean_Union1(UIApplication uiapp)
    {
        // Five edges. Its vertical edge from (2.5,−2.5) to (2.5,−1) is collinear with and inside
        // loop3's edge from (2.5,−2.5) to (2.5,0).
        var points1 = new List<XYZ>
        {
            new XYZ(0, 0, 0),
            new XYZ(2.5, 2.5, 0),
            new XYZ(7.5, -2.5, 0),
            new XYZ(2.5, -2.5, 0),
            new XYZ(2.5, -1, 0),
            new XYZ(0, 0, 0),
        };
        // Rectangle x 5.5..7, y −3..0; loop1's bottom edge at y = −2.5 runs through it.
        var points2 = new List<XYZ>
        {
            new XYZ(5.5, 0, 0),
            new XYZ(7, 0, 0),
            new XYZ(7, -3, 0),
            new XYZ(5.5, -3, 0),
            new XYZ(5.5, 0, 0),
        };
        var points3 = new List<XYZ>
        {
            new XYZ(2.5, -2.5, 0),
            new XYZ(2.5, 0, 0),
            new XYZ(3, 0, 0),
            new XYZ(3, -2.5, 0),
            new XYZ(2.5, -2.5, 0),
        };
        // Triangle (4 points, 3 edges) touching loop1 and loop5 at the shared vertex (2.5,2.5).
        var points4 = new List<XYZ>
        {
            new XYZ(1.5, 1.5, 0),
            new XYZ(0, 3.5, 0),
            new XYZ(2.5, 2.5, 0),
            new XYZ(1.5, 1.5, 0),
        };
        // Triangle starting and ending at (2.5,2.5), the apex of loop1.
        var points5 = new List<XYZ>
        {
            new XYZ(2.5, 2.5, 0),
            new XYZ(-2.5, 4.5, 0),
            new XYZ(2.5, 6.5, 0),
            new XYZ(2.5, 2.5, 0),
        };
        // Quadrilateral with two vertices, (2.5,2.5) and (5,0), on loop1's slanted edge from
        // (2.5,2.5) to (7.5,−2.5).
        var points6 = new List<XYZ>
        {
            new XYZ(2.5, 2.5, 0),
            new XYZ(2.5, 5, 0),
            new XYZ(5, 2.5, 0),
            new XYZ(5, 0, 0),
            new XYZ(2.5, 2.5, 0),
        };
        // Square x 3.5..5, y −2..−0.5, listed clockwise.
        var points7 = new List<XYZ>
        {
            new XYZ(3.5, -0.5, 0),
            new XYZ(5, -0.5, 0),
            new XYZ(5, -2, 0),
            new XYZ(3.5, -2, 0),
            new XYZ(3.5, -0.5, 0),
        };
        // Small square x 4..4.5, y −1.5..−1 inside loop7, listed clockwise like loop7.
        var points8 = new List<XYZ>
        {
            new XYZ(4, -1, 0),
            new XYZ(4.5, -1, 0),
            new XYZ(4.5, -1.5, 0),
            new XYZ(4, -1.5, 0),
            new XYZ(4, -1, 0),
        };

        var loop1 = new LoopsBoolean.Loop
            (Enumerable.Range(0, points1.Count - 1).Select(i => Line.CreateBound(points1[i], points1[i + 1]))
            .ToList());

        var loop2 = new LoopsBoolean.Loop
            (Enumerable.Range(0, points2.Count - 1).Select(i => Line.CreateBound(points2[i], points2[i + 1]))
            .ToList());

        var loop3 = new LoopsBoolean.Loop
            (Enumerable.Range(0, points3.Count - 1).Select(i => Line.CreateBound(points3[i], points3[i + 1]))
            .ToList());

        var loop4 = new LoopsBoolean.Loop
            (Enumerable.Range(0, points4.Count - 1).Select(i => Line.CreateBound(points4[i], points4[i + 1]))
            .ToList());

        var loop5 = new LoopsBoolean.Loop
            (Enumerable.Range(0, points5.Count - 1).Select(i => Line.CreateBound(points5[i], points5[i + 1]))
            .ToList());

        var loop6 = new LoopsBoolean.Loop
            (Enumerable.Range(0, points6.Count - 1).Select(i => Line.CreateBound(points6[i], points6[i + 1]))
            .ToList());

        var loop7 = new LoopsBoolean.Loop
            (Enumerable.Range(0, points7.Count - 1).Select(i => Line.CreateBound(points7[i], points7[i + 1]))
            .ToList());
        
        var loop8 = new LoopsBoolean.Loop
            (Enumerable.Range(0, points8.Count - 1).Select(i => Line.CreateBound(points8[i], points8[i + 1]))
            .ToList());
        // Reversing loop8 makes it counterclockwise, opposite to the loop7 that encloses it.
        loop8.Reverse();

        // loop1 and loop5 form the first operand set; the other six loops form the second.
        var res = LoopsBooleanService.Union(new LoopsBoolean.Loop[] { loop1 , loop5}, new LoopsBoolean.Loop[] { loop3 , loop2 , loop4 , loop6, loop7, loop8 });

        string direction = string.Empty;
        int loopNumber = 0;
        foreach (var loop in res)
        {
            var nodesText = string.Join("\n", loop.GetAllNodes().Select(x => x.ToString()));
            loopNumber++;
            direction += loopNumber.ToString() + "==========\n" + nodesText + "\n\n\n";
        }
        File.WriteAllText("C:\\Test\\Loop.txt", direction);
    }

    /// <summary>
    /// Builds two closed curve loops containing splines and arcs and runs point-location queries
    /// against them.
    /// </summary>
    public void PointInCurveLoop(UIApplication uiapp)
    {
        var p1 = new XYZ(0, 0, 0);
        var p2 = new XYZ(10, 0, 0);
        // Runs from (10,0) back to (0,0), so together with the spline going from (0,0) to (10,0)
        // the two curves form a closed loop.
        var line1 = Line.CreateBound(p2, p1);
        // Control points run out to x = 20 and back to the end point (10,0), so the spline bulges
        // beyond the line's x range; all five weights are 1.
        var nurbSpline1 = NurbSpline.CreateCurve(new XYZ[]
        {
            p1, new XYZ(10, -5, 0), new XYZ(20, 0, 0), new XYZ(15, 5, 0), p2
        }, new double[] { 1, 1, 1, 1, 1 });

        var curves = new Curve[] { line1, nurbSpline1 };
        // Probes at (15,0), (15,2) and (25,2): the first two lie within the spline's control point
        // span (x up to 20), the last beyond it. The returned locations are not stored.
        ZENBERA.Revit.Geometry.PointInCurveLoop.PointLocationInCurveLoop(new XYZ(15, 0, 0), curves);
        ZENBERA.Revit.Geometry.PointInCurveLoop.PointLocationInCurveLoop(new XYZ(15, 2, 0), curves);
        ZENBERA.Revit.Geometry.PointInCurveLoop.PointLocationInCurveLoop(new XYZ(25, 2, 0), curves);

        // Seventeen points. Indices 2, 7 and 13 only serve as the middle points of arcs; they are
        // not loop vertices.
        var points2 = new List<XYZ>
        {
            new XYZ(0, 5, 0),
            new XYZ(0, 8, 0),
            new XYZ(1, 10, 0),
            new XYZ(2, 8, 0),
            new XYZ(6, 8, 0),
            new XYZ(6, 6, 0),
            new XYZ(9, 7, 0),
            new XYZ(11, 5, 0),
            new XYZ(13, 9, 0),
            new XYZ(17, 9, 0),
            new XYZ(17, -1, 0),
            new XYZ(7, 0, 0),
            new XYZ(6, 3, 0),
            new XYZ(4, 1, 0),
            new XYZ(2, 3, 0),
            new XYZ(1, 1, 0),
            new XYZ(1, 7, 0),
        };
        // The loop starts at index 3 and closes when the last arc ends back at index 3. Arc.Create
        // takes the two end points first and the point on the arc last, so Arc.Create(p6, p8, p7)
        // passes through p7.
        var curves2 = new List<Curve>
        {
            Line.CreateBound(points2[3], points2[4]),
            Line.CreateBound(points2[4], points2[5]),
            Line.CreateBound(points2[5], points2[6]),
            Arc.Create(points2[6],points2[8],points2[7]),
            Line.CreateBound(points2[8], points2[9]),
            Line.CreateBound(points2[9], points2[10]),
            Line.CreateBound(points2[10], points2[11]),
            Line.CreateBound(points2[11], points2[12]),
            Arc.Create(points2[12],points2[14],points2[13]),
            Line.CreateBound(points2[14], points2[15]),
            Line.CreateBound(points2[15], points2[16]),
            Line.CreateBound(points2[16], points2[0]),
            Line.CreateBound(points2[0], points2[1]),
            Arc.Create(points2[1],points2[3],points2[2]),
        };

        // These probes have Z = 10 while the loop lies at Z = 0.
        ZENBERA.Revit.Geometry.PointInCurveLoop.PointLocationInCurveLoop(new XYZ(1, 10, 10), curves2);
        ZENBERA.Revit.Geometry.PointInCurveLoop.PointLocationInCurveLoop(new XYZ(10, 8, 10), curves2);
        ZENBERA.Revit.Geometry.PointInCurveLoop.PointLocationInCurveLoop(new XYZ(10, 9, 10), curves2);
        ZENBERA.Revit.Geometry.PointInCurveLoop.PointLocationInCurveLoop(new XYZ(14, 8, 10), curves2);
    }

    /// <summary>
    /// Writes the default tessellation of a semicircle as X,Y rows.
    /// </summary>
    public void Curve_Tessellate(UIApplication uiapp)
    {
        var radius = 15d;
        // Arc from the origin to (30,0,0) through (15,15,0): a half circle of radius 15 centred at
        // (15,0,0).
        var pnts = Arc.Create(XYZ.Zero, XYZ.BasisX * radius * 2, new XYZ(radius, radius, 0)).Tessellate();
        // One point per line, X and Y with seven decimals; Z is left out.
        File.WriteAllText("C:\\Test\\Loop.txt", string.Join("\n", pnts.Select(x => x.X.ToString("0.0000000") + "," + x.Y.ToString("0.0000000"))));
    }

    /// <summary>
    /// Splits one self-touching polyline into loops and dumps each loop's nodes.
    /// </summary>
    public void Loop_FindNonCrossingLoops(UIApplication uiapp)
    {
        // Vertex (2.5,0) lies on the first edge from (0,0) to (5,0), and vertex (0,−2.5) lies on
        // the last edge from (0,−5) to (0,0), so the path touches itself in both places.
        var points = new List<XYZ>
        {
            new XYZ(0, 0, 0),
            new XYZ(5, 0, 0),
            new XYZ(5, 3, 0),
            new XYZ(2.5, 0, 0),
            new XYZ(2.5, 6, 0),
            new XYZ(12, 6, 0),
            new XYZ(12, -5, 0),
            new XYZ(0, -2.5, 0),
            new XYZ(5, -5, 0),
            new XYZ(0, -5, 0),
            new XYZ(0, 0, 0),
        };

        // Ten edges from eleven points, built the same way as in the union tests.
        var loop = new LoopsBoolean.Loop(Enumerable.Range(0, points.Count - 1).Select(i => Line.CreateBound(points[i], points[i + 1])).ToList());
        // Each returned loop is written in the same numbered block format as the boolean tests.
        var nonLoops = loop.DivideIntoNonCrossingLoops();
        string direction = string.Empty;
        int i = 0;
        foreach (var item in nonLoops)
        {
            var text = string.Join("\n", item.GetAllNodes().Select(x => x.ToString()));
            i++;
            direction += i.ToString() + "==========\n" + text + "\n\n\n";
        }
        File.WriteAllText("C:\\Test\\Loop.txt", direction);
    }

    /// <summary>
    /// Same split test, with a repeated vertex and an arc that crosses one of the edges.
    /// </summary>
    public void Loop_FindNonCrossingLoops2(UIApplication uiapp)
    {
        // (5,0) appears twice, at indices 1 and 4, so the path passes through it two times.
        var points = new List<XYZ>
        {
            new XYZ(0, 0, 0),
            new XYZ(5, 0, 0),
            new XYZ(3, 3, 0),
            new XYZ(7.536, 3, 0),
            new XYZ(5, 0, 0),
            new XYZ(10, 0, 0),
            new XYZ(10, -2, 0),
            new XYZ(7.5, 0.5, 0),
            new XYZ(5, -2, 0),
            new XYZ(0, 3, 0),
            new XYZ(0, 0, 0),
        };

        // The arc from (10,−2) to (5,−2) through (7.5,0.5) has centre (7.5,−2) and radius 2.5. It
        // cuts the edge from (5,0) to (10,0) at x = 7.5 ± 1.5, that is at (6,0) and (9,0). The
        // closing line from (5,−2) to (0,3) follows y = 3 − x and crosses the first edge at (3,0).
        var loop = new LoopsBoolean.Loop(new Curve[]
        {
            Line.CreateBound(points[0],points[1]),
            Line.CreateBound(points[1],points[2]),
            Line.CreateBound(points[2],points[3]),
            Line.CreateBound(points[3],points[4]),
            Line.CreateBound(points[4],points[5]),
            Line.CreateBound(points[5],points[6]),
            Arc.Create(points[6],points[8],points[7]),
            Line.CreateBound(points[8],points[9]),
            Line.CreateBound(points[9],points[10]),
        });
        // Result loops are listed in the order the split returns them.
        var nonLoops = loop.DivideIntoNonCrossingLoops();
        string direction = string.Empty;
        int i = 0;
        foreach (var item in nonLoops)
        {
            var text = string.Join("\n", item.GetAllNodes().Select(x => x.ToString()));
            i++;
            direction += i.ToString() + "==========\n" + text + "\n\n\n";
        }
        File.WriteAllText("C:\\Test\\Loop.txt", direction);
    }

    /// <summary>
    /// Adds a second self-crossing excursion at (5,0) and reports each result loop's area.
    /// </summary>
    public void Loop_FindNonCrossingLoops3(UIApplication uiapp)
    {
        // (5,0) now appears at indices 1, 4 and 8; the path from 5 to 7 is a small triangle-like
        // detour crossing itself near (5,0).
        var points = new List<XYZ>
        {
            new XYZ(0, 0, 0),
            new XYZ(5, 0, 0),
            new XYZ(3, 3, 0),
            new XYZ(8, 3, 0),
            new XYZ(5, 0, 0),
            new XYZ(5, 1, 0),
            new XYZ(4, -0.5, 0),
            new XYZ(5.5, 2.5, 0),
            new XYZ(5, 0, 0),
            new XYZ(10, 0, 0),
            new XYZ(10, -2, 0),
            new XYZ(7.5, 0.5, 0),
            new XYZ(5, -2, 0),
            new XYZ(0, 3, 0),
            new XYZ(0, 0, 0),
        };

        // The arc uses the same three points as in the previous test, now at indices 10, 11 and
        // 12.
        var loop = new LoopsBoolean.Loop(new Curve[]
        {
            Line.CreateBound(points[0],points[1]),
            Line.CreateBound(points[1],points[2]),
            Line.CreateBound(points[2],points[3]),
            Line.CreateBound(points[3],points[4]),
            Line.CreateBound(points[4],points[5]),
            Line.CreateBound(points[5],points[6]),
            Line.CreateBound(points[6],points[7]),
            Line.CreateBound(points[7],points[8]),
            Line.CreateBound(points[8],points[9]),
            Line.CreateBound(points[9],points[10]),
            Arc.Create(points[10],points[12],points[11]),
            Line.CreateBound(points[12],points[13]),
            Line.CreateBound(points[13],points[14]),
        });
        var nonLoops = loop.DivideIntoNonCrossingLoops();
        string direction = string.Empty;
        int i = 0;
        foreach (var item in nonLoops)
        {
            var text = string.Join("\n", item.GetAllNodes().Select(x => x.ToString()));
            i++;
            // The area from CalculareArea is appended right after the separator of each block.
            direction += i.ToString()+ "==========" + item.CalculareArea().ToString() + "\n" + text + "\n\n\n";
        }
        File.WriteAllText("C:\\Test\\Loop.txt", direction);
    }

    /// <summary>
    /// Builds two standalone loop segments by hand and divides the first by the second.
    /// </summary>
    void PathSegmentIntersection_1(UIApplication uiapp)
    {
        // Line rising from y ≈ 3.3126 at x = 0 to y ≈ 4.6002 at x = 30.
        var curve1 = (Curve)Line.CreateBound(new XYZ(0, 3.31263916, 0), new XYZ(30, 4.60023931, 0));
        var node1_1 = new LoopsBoolean.Node(curve1.GetEndPoint(0));
        var node1_2 = new LoopsBoolean.Node(curve1.GetEndPoint(1));
        // The segment is given only its start node. The next and previous links are set on the
        // nodes afterwards, which gives each segment a start node with a following end node.
        var loopSegment1 = new LoopsBoolean.LoopSegment(curve1, node1_1);
        node1_1.NextNode = node1_2;
        node1_2.PreviousNode = node1_1;

        // Arc from (10,0) to (30,0) through (20,5): centre (20,−7.5), radius 12.5. At x = 20 the
        // line is at about 4.171, below the arc's top at 5, while the arc's ends at y = 0 lie
        // below the line, so the line crosses the arc twice.
        var curve2 = (Curve)Arc.Create(new XYZ(10, 0, 0), new XYZ(30, 0, 0), new XYZ(20, 5, 0));
        var node2_1 = new LoopsBoolean.Node(curve2.GetEndPoint(0));
        var node2_2 = new LoopsBoolean.Node(curve2.GetEndPoint(1));
        var loopSegment2 = new LoopsBoolean.LoopSegment(curve2, node2_1);
        node2_1.NextNode = node2_2;
        node2_2.PreviousNode = node2_1;

        // Divides loopSegment1 using loopSegment2; neither segment is used after the call.
        loopSegment1.Divide(loopSegment2);
    }

    /// <summary>
    /// Asks for two detail curves and draws the first curve aligned to the second curve's end
    /// point, once by its start point and once by its end point.
    /// </summary>
    void TestAlignCurve(UIApplication uiapp)
    {
        try
        {
            // The picks happen inside the open transaction. If either pick is not a DetailCurve,
            // the as cast gives null, reading GeometryCurve throws, and the transaction is
            // disposed without commit, which rolls it back.
            var doc = uiapp.ActiveUIDocument.Document;

            using (var ts = new Transaction(doc, "Align"))
            {
                ts.Start();

                var c1 = (doc.GetElement(uiapp.ActiveUIDocument.Selection.PickObject(ObjectType.Element))
                    as DetailCurve).GeometryCurve;

                // Only the end point at parameter index 1 of the second curve is used.
                var c0 = (doc.GetElement(uiapp.ActiveUIDocument.Selection.PickObject(ObjectType.Element))
                    as DetailCurve).GeometryCurve.GetEndPoint(1);

                doc.Create.NewDetailCurve(doc.ActiveView, c1.AlignScaleStartPoint(c0));
                doc.Create.NewDetailCurve(doc.ActiveView, c1.AlignScaleEndPoint(c0));

                ts.Commit();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message);
        }
    }

    /// <summary>
    /// Asks for two detail curves, splits the first at every intersection with the second, and
    /// draws the pieces.
    /// </summary>
    void TestSplitCurve(UIApplication uiapp)
    {
        try
        {
            var doc = uiapp.ActiveUIDocument.Document;

            using (var ts = new Transaction(doc, "Split"))
            {
                ts.Start();

                var c1 = (doc.GetElement(uiapp.ActiveUIDocument.Selection.PickObject(ObjectType.Element))
                    as DetailCurve).GeometryCurve;

                var c2 = (doc.GetElement(uiapp.ActiveUIDocument.Selection.PickObject(ObjectType.Element))
                    as DetailCurve).GeometryCurve;

                // For a curve-curve intersection, each result's UVPoint.U is the parameter on c1,
                // the curve the method is called on.
                c1.Intersect(c2, out var resultsArr);
                if (resultsArr != null && resultsArr.Size > 0)
                {
                    // Converts the intersection result array into the list of c1 parameters used
                    // as split points.
                    var arr = Enumerable.Range(0, resultsArr.Size).Select(x => resultsArr.get_Item(x)).Select(x => x.UVPoint.U).ToArray();
                    // Null pieces are filtered out before drawing.
                    foreach (var c in c1.SplitCurveByParameters(arr).Where(x => x != null))
                    {
                        doc.Create.NewDetailCurve(doc.ActiveView, c);
                    }
                }

                ts.Commit();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message);
        }
    }

    /// <summary>
    /// Asks for a face, computes the shadow that its floor or ceiling element casts along the
    /// active 3D view's sun direction, and records the result as model curves, a filled region and
    /// a DirectShape.
    /// </summary>
    void TestShadeFinder(UIApplication uiapp)
    {
        try
        {
            var uidoc = uiapp.ActiveUIDocument;
            var doc = uidoc.Document;
            // Only a 3D view provides the view needed by FindShadow; in any other view nothing
            // happens.
            if (doc.ActiveView is not View3D view3D)
                return;

            // If the picked face is not on a CeilingAndFloor, element is null and is passed on as
            // null.
            var reference = uidoc.Selection.PickObject(ObjectType.Face);
            var element = uidoc.Document.GetElementAndLinkInstance(reference, out var link) as CeilingAndFloor;
            // The element is paired with a null transform, so its geometry is used in its own
            // coordinates.
            var elementTuple = (element, null as Transform);

            var point = reference.GlobalPoint.ChangeElevation(1);

            // Normalized so that the extrusion lengths and plane normals derived from it are unit
            // based.
            var sunDirection = ShadowFinderUsingClipper.GetSunDirection(doc.ActiveView).Normalize();

            var plane = Plane.CreateByNormalAndOrigin(-sunDirection, point);

            using (var ts = new Transaction(uidoc.Document, "Shadow"))
            {
                ts.Start();

                try
                {
                    var shadowFinder = new ShadowFinderUsingClipper(sunDirection);

                    // FindShadow receives a one-element array of element and transform pairs.
                    var shadowResult = shadowFinder.FindShadow(new[] { (ele: elementTuple.element as Element, elementTuple.Item2) }, view3D);

                    if (shadowResult is not null && shadowResult.Shadows.Count > 0)
                    {
                        // The first plan view and the first filled region type found in the model,
                        // if any, are the targets for the filled region.
                        var ViewPaln = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).OfType<ViewPlan>().FirstOrDefault();
                        var FilledRegionType = new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).OfType<FilledRegionType>().FirstOrDefault();

                        if (FilledRegionType is not null && ViewPaln is not null)
                        {
                            MessageBox.Show(ViewPaln.Name);
                        }

                        // Horizontal sketch plane through the origin; the model curves go here,
                        // matching the elevation 0 passed to GetVerticalProjectionLoops.
                        var dd = SketchPlane.Create(doc, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, XYZ.Zero));
                        // Each entry is a group of loops; the loops of one group go into one
                        // filled region.
                        foreach (var loops in shadowResult.GetVerticalProjectionLoops(0))
                        {
                            var curveLoops = new List<CurveLoop>();

                            foreach (var loop in loops)
                            {
                                // Loops that cannot be turned into a CurveLoop return null and are
                                // left out of both the curves and the region.
                                var curveLoop = loop.PointsToCurveLoop();

                                if (curveLoop is not null)
                                {
                                    curveLoops.Add(curveLoop);
                                    foreach (var item in curveLoop)
                                    {
                                        // A curve that the model rejects is skipped so the
                                        // remaining curves are still drawn.
                                        try
                                        {
                                            doc.Create.NewModelCurve(item, dd);
                                        }
                                        catch (Exception)
                                        {
                                        }
                                    }
                                }
                            }

                            // FilledRegion.Create gets every CurveLoop of the group, so a group
                            // that holds several loops becomes a single region.
                            if (FilledRegionType is not null && ViewPaln is not null)
                            {
                                var shadowOnFloor = FilledRegion.Create
                                    (doc, FilledRegionType.Id, ViewPaln.Id, curveLoops);
                            }
                        }

                        // Generic model DirectShape holding the shadow solids; the two ID strings
                        // are fixed labels.
                        var ds = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel));
                        ds.ApplicationId = "Application id";
                        ds.ApplicationDataId = "Geometry object id";
                        ds.SetShape(shadowResult.GetShadowSolids());
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("ExtrusionAnalyzer: " + ex.Message);
                }

                // The commit runs even after a caught exception, so anything created before the
                // failure is kept.
                ts.Commit();
            }
        }
        catch (Exception ex)
        {

            MessageBox.Show(ex.Message);
        }
    }

    /// <summary>
    /// Builds the face that the element's solids and meshes project onto basePlane along
    /// sunDirection. Meshes go through per-triangle extrusions. A solid is first moved by the
    /// transform when one is given and not the identity, then handed to ExtrusionAnalyzer, and
    /// tessellated only if the analyzer throws. A geometry object that fails completely contributes
    /// nothing.
    /// </summary>
    private Face[] GetShadowBase(Element element, Transform transform, Plane basePlane, XYZ sunDirection)
    {
        var fs = new List<Face>();
        foreach (var geometry in GetSolidsOrMeshes(element))
        {
            try
            {
                if (geometry is Mesh mesh)
                {

                    var newFaces = GetShadowBaseFromMesh_NEW(mesh, transform, basePlane, sunDirection);
                    if (newFaces != null && newFaces.Length > 0)
                        fs.AddRange(newFaces);
                }
                else if (geometry is Solid solid)
                {
                    if (transform != null && transform != Transform.Identity)
                        solid = SolidUtils.CreateTransformed(solid, transform);
                    try
                    {
                        var ss = ExtrusionAnalyzer.Create(solid, basePlane, sunDirection);
                        var b = ss.GetExtrusionBase();
                        fs.Add(b);
                    }
                    catch (Exception)
                    {
                        var faces = GetShadowBaseByTessellatingSolid_NEW(solid, basePlane, sunDirection);
                        if (faces != null && faces.Length > 0)
                            fs.AddRange(faces);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        // Second pass: every edge loop of every collected face is extruded by 1 along the sun
        // direction, and the extrusions are unioned into one solid. SketchPlane.Create and
        // NewModelCurve change the model, so this needs an open transaction.
        try
        {
            Solid solid = null;
            var sketch = SketchPlane.Create(element.Document, basePlane);
            foreach (var face in fs)
            {
                foreach (var extrude in face.GetEdgesAsCurveLoops())
                {
                    try
                    {
                        // The first extrusion seeds the union; each later one is unioned into it.
                        var curveSolid = GeometryCreationUtilities.CreateExtrusionGeometry
                            (new[] { extrude }, sunDirection, 1);

                        if (solid is null)
                        {
                            solid = curveSolid;
                            continue;
                        }

                        solid = BooleanOperationsUtils.ExecuteBooleanOperation(solid, curveSolid,
                            BooleanOperationsType.Union);
                    }
                    catch (Exception)
                    {
                        // A loop that cannot be extruded or unioned is drawn as model curves on
                        // the base plane sketch instead.
                        foreach (var item in extrude)
                        {
                            try
                            {
                                element.Document.Create.NewModelCurve(item, sketch);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
            }

            // Asks ExtrusionAnalyzer for one base face of the merged solid.
            try
            {
                var ss = ExtrusionAnalyzer.Create(solid, basePlane, sunDirection);
                var b = ss.GetExtrusionBase();
                return new Face[] { b };
            }
            catch (Exception)
            {
                // Fallback: keeps the merged solid's faces whose normal at UV (0,0) points the
                // same way as the base plane normal. If no face was collected, solid is still
                // null, this also throws, and the outer catch returns the empty list.
                return solid.Faces.Cast<Face>()
                    .Where(x => x.ComputeNormal(UV.Zero).AngleTo(basePlane.Normal).IsAlmostEqual(0))
                    .ToArray();
            }
        }
        catch (Exception)
        {
        }

        return fs.ToArray();
    }

    /// <summary>
    /// Returns null when Revit cannot tessellate the solid.
    /// </summary>
    private Face[] GetShadowBaseByTessellatingSolid_NEW(Solid solid,
        Plane basePlane, XYZ sunDirection)
    {
        if (!SolidUtils.IsValidForTessellation(solid))
            return null;

        // tesellate solid
        var tesellationControls = new SolidOrShellTessellationControls()
        {
            LevelOfDetail = (double)0.5
        };
        // LevelOfDetail 0.5 sits midway in the allowed range of 0 to 1.
        var triangulatedSolid = SolidUtils.TessellateSolidOrShell(solid, tesellationControls);
        int shellComponentCount = triangulatedSolid.ShellComponentCount;

        var solids = new List<Solid>();

        // Every triangle of every shell becomes its own unit-length extrusion along the sun
        // direction. Triangles too small for Line.CreateBound, or unsuitable for extrusion, throw
        // and are skipped.
        for (int shellIndex = 0; shellIndex < shellComponentCount; shellIndex++)
        {
            // extract triangles
            var shellComponent = triangulatedSolid.GetShellComponent(shellIndex);

            for (int index = 0; index < shellComponent.TriangleCount; index++)
            {
                try
                {
                    var triangle = shellComponent.GetTriangle(index);

                    var point0 = shellComponent.GetVertex(triangle.VertexIndex0);
                    var point1 = shellComponent.GetVertex(triangle.VertexIndex1);
                    var point2 = shellComponent.GetVertex(triangle.VertexIndex2);

                    var loop = CurveLoop.Create(new Curve[]
                    {
                        Line.CreateBound(point0, point1),
                        Line.CreateBound(point1, point2),
                        Line.CreateBound(point2, point0),
                    });

                    Solid solid1 = GeometryCreationUtilities.CreateExtrusionGeometry(new CurveLoop[] { loop }, sunDirection, 1);

                    solids.Add(solid1);

                }
                catch (Exception)
                {
                }


            }
        }
        // With no triangle extrusions, solids[0] throws; callers that wrap this call catch it.
        var s = solids[0];
        foreach (var item in solids.Skip(1))
        {
            try
            {
                s = BooleanOperationsUtils.ExecuteBooleanOperation(s, item, BooleanOperationsType.Union);
            }
            catch (Exception)
            {
            }
        }

        // Returns the analyzer's single base face, or null when the analyzer fails.
        try
        {
            var ss = ExtrusionAnalyzer.Create(s, basePlane, sunDirection);
            var b = ss.GetExtrusionBase();
            return new Face[] { b };
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Same triangle extrusion and union as the tessellation method, but reading the mesh's
    /// triangles and moving each vertex by the transform when one is given.
    /// </summary>
    private Face[] GetShadowBaseFromMesh_NEW(Mesh mesh, Transform meshTransform, Plane basePlane, XYZ sunDirection)
    {
        Func<XYZ, XYZ> transformPoint;
        // The identity case uses a pass-through lambda, so later code calls transformPoint the
        // same way in both cases.
        if (meshTransform is null || meshTransform == Transform.Identity)
        {
            transformPoint = sourcePnt => sourcePnt;
        }
        else
        {
            transformPoint = sourcePnt => meshTransform.OfPoint(sourcePnt);
        }

        var triangels = mesh.NumTriangles;
        var solids = new List<Solid>();

        for (int i = 0; i < triangels; i++)
        {
            try
            {
                var m = mesh.get_Triangle(i);
                var point0 = transformPoint(m.get_Vertex(0));
                var point1 = transformPoint(m.get_Vertex(1));
                var point2 = transformPoint(m.get_Vertex(2));

                var loop = CurveLoop.Create(new Curve[]
                {
                        Line.CreateBound(point0, point1),
                        Line.CreateBound(point1, point2),
                        Line.CreateBound(point2, point0),
                });

                // Each triangle is extruded by length 1 along the sun direction; triangles that
                // fail are skipped.
                Solid solid = GeometryCreationUtilities.CreateExtrusionGeometry(new CurveLoop[] { loop }, sunDirection, 1);

                solids.Add(solid);

            }
            catch (Exception ex)
            {
            }
        }
        // Union step: a piece whose union throws is dropped and the running solid is kept.
        var s = solids[0];
        foreach (var item in solids.Skip(1))
        {
            try
            {
                s = BooleanOperationsUtils.ExecuteBooleanOperation(s, item, BooleanOperationsType.Union);
            }
            catch (Exception ex)
            {
            }
        }

        try
        {
            var ss = ExtrusionAnalyzer.Create(s, basePlane, sunDirection);
            var b = ss.GetExtrusionBase();
            return new Face[] { b };
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Differs from the tessellation method above: each triangle is transformed, then projected
    /// onto basePlane along sunDirection, and only then extruded. A triangle whose projection
    /// collapses fails and is skipped.
    /// </summary>
    private Face[] GetShadowBaseByTessellatingSolid_OLD(Solid solid, Transform solidTransform,
        Plane basePlane, XYZ sunDirection)
    {
        if (!SolidUtils.IsValidForTessellation(solid))
            return null;

        Func<XYZ, XYZ> transformPoint;
        if (solidTransform is null || solidTransform == Transform.Identity)
        {
            transformPoint = sourcePnt => sourcePnt;
        }
        else
        {
            transformPoint = sourcePnt => solidTransform.OfPoint(sourcePnt);
        }

        // tesellate solid
        var tesellationControls = new SolidOrShellTessellationControls()
        {
            LevelOfDetail = (double)0.5
        };
        var triangulatedSolid = SolidUtils.TessellateSolidOrShell(solid, tesellationControls);
        int shellComponentCount = triangulatedSolid.ShellComponentCount;

        var solids = new List<Solid>();

        // project triangles onto plane

        for (int shellIndex = 0; shellIndex < shellComponentCount; shellIndex++)
        {
            // extract triangles
            var shellComponent = triangulatedSolid.GetShellComponent(shellIndex);

            for (int index = 0; index < shellComponent.TriangleCount; index++)
            {
                try
                {
                    var triangle = shellComponent.GetTriangle(index);

                    var point0 = transformPoint(shellComponent.GetVertex(triangle.VertexIndex0));
                    var point1 = transformPoint(shellComponent.GetVertex(triangle.VertexIndex1));
                    var point2 = transformPoint(shellComponent.GetVertex(triangle.VertexIndex2));

                    // The projected triangle is flat on basePlane, so the extrusion starts at the
                    // plane.
                    var loop = ProjectTriangleOnPlane(point0, point1, point2, basePlane, sunDirection);

                    Solid solid1 = GeometryCreationUtilities.CreateExtrusionGeometry(new CurveLoop[] { loop }, sunDirection, 1);

                    solids.Add(solid1);

                }
                catch (Exception)
                {
                }


            }
        }
        var s = solids[0];
        foreach (var item in solids.Skip(1))
        {
            try
            {
                s = BooleanOperationsUtils.ExecuteBooleanOperation(s, item, BooleanOperationsType.Union);
            }
            catch (Exception)
            {
            }
        }

        try
        {
            var ss = ExtrusionAnalyzer.Create(s, basePlane, sunDirection);
            var b = ss.GetExtrusionBase();
            return new Face[] { b };
        }
        catch (Exception)
        {
            // Fallback: faces parallel to the base plane normal, using the same angle test as in
            // GetShadowBase.
            return s.Faces.Cast<Face>()
                .Where(x => x.ComputeNormal(UV.Zero).AngleTo(basePlane.Normal).IsAlmostEqual(0))
                .ToArray();
        }
    }

    /// <summary>
    /// Mesh counterpart of the projecting method: it projects each triangle onto the plane,
    /// extrudes by 1 and unions the pieces. It always returns the parallel-normal faces and never
    /// calls ExtrusionAnalyzer.
    /// </summary>
    private Face[] GetShadowBaseFromMesh_OLD(Mesh mesh, Transform meshTransform, Plane basePlane, XYZ sunDirection)
    {
        Func<XYZ, XYZ> transformPoint;
        if (meshTransform is null || meshTransform == Transform.Identity)
        {
            transformPoint = sourcePnt => sourcePnt;
        }
        else
        {
            transformPoint = sourcePnt => meshTransform.OfPoint(sourcePnt);
        }

        var triangels = mesh.NumTriangles;
        var solids = new List<Solid>();

        for (int i = 0; i < triangels; i++)
        {
            try
            {
                var m = mesh.get_Triangle(i);
                var point0 = transformPoint(m.get_Vertex(0));
                var point1 = transformPoint(m.get_Vertex(1));
                var point2 = transformPoint(m.get_Vertex(2));

                // Throws for a triangle whose vertices cannot be projected; the surrounding catch
                // skips that triangle.
                var shadowBaseCurveLoop = ProjectTriangleOnPlane
                    (point0, point1, point2, basePlane, sunDirection);

                var solid = GeometryCreationUtilities.CreateExtrusionGeometry
                    (new[] { shadowBaseCurveLoop }, sunDirection, 1);

                solids.Add(solid);

            }
            catch (Exception ex)
            {
            }
        }
        var s = solids[0];
        foreach (var item in solids.Skip(1))
        {
            try
            {
                s = BooleanOperationsUtils.ExecuteBooleanOperation(s, item, BooleanOperationsType.Union);
            }
            catch (Exception ex)
            {
            }
        }

        return s.Faces.Cast<Face>()
            .Where(x => x.ComputeNormal(UV.Zero).AngleTo(basePlane.Normal).IsAlmostEqual(0))
            .ToArray();
    }

    /// <summary>
    /// Projects by intersecting the plane with a bounded segment from the point to point +
    /// direction. Any result other than Overlap throws.
    /// </summary>
    private XYZ ProjectPointOntoPlane(XYZ point, Plane plane, XYZ direction)
    {
        if (Line.CreateBound(point, point + direction).Intersect(plane, true, out XYZ viewVec) == SetComparisonResult.Overlap)
        {
            return viewVec;
        }
        else
        {
            throw new Exception("Can not project point to plane");
        }
    }

    /// <summary>
    /// Projects the three vertices and closes them into a three-line CurveLoop. A failed
    /// projection, or two projected vertices too close for Line.CreateBound, is rethrown unchanged
    /// to the caller.
    /// </summary>
    private CurveLoop ProjectTriangleOnPlane(XYZ point0, XYZ point1, XYZ point2, Plane plane, XYZ direction)
    {
        try
        {
            var projectedPoint0 = ProjectPointOntoPlane(point0, plane, direction);
            var projectedPoint1 = ProjectPointOntoPlane(point1, plane, direction);
            var projectedPoint2 = ProjectPointOntoPlane(point2, plane, direction);

            var loop = new CurveLoop();
            var line1 = Line.CreateBound(projectedPoint0, projectedPoint1);
            loop.Append(line1);

            var line2 = Line.CreateBound(projectedPoint1, projectedPoint2);
            loop.Append(line2);

            var line3 = Line.CreateBound(projectedPoint2, projectedPoint0);
            loop.Append(line3);

            return loop;
        }
        catch (Exception ex)
        {
            throw;
        }
    }

    /// <summary>
    /// Recursive collector: solids and meshes are appended to the shared list. Instances are
    /// expanded with GetInstanceGeometry, which returns geometry already transformed into the
    /// containing coordinates.
    /// </summary>
    void GetSolidsOrMeshes(GeometryElement geometryInstance, ref List<GeometryObject> geometryObjects)
    {
        foreach (var geobj1 in geometryInstance)
        {
            if (geobj1 is Solid || geobj1 is Mesh)
            {
                geometryObjects.Add(geobj1);
            }

            if (geobj1 is GeometryInstance instance)
            {
                GetSolidsOrMeshes(instance.GetInstanceGeometry(), ref geometryObjects);
            }
        }
    }

    /// <summary>
    /// Default options request fine detail and no references. The result is the flat list of solids
    /// and meshes at any nesting depth.
    /// </summary>
    List<GeometryObject> GetSolidsOrMeshes(Element element, Autodesk.Revit.DB.Options options = null)
    {
        var geometryElement = element.get_Geometry(options ?? new Options()
        {
            ComputeReferences = false,
            DetailLevel = ViewDetailLevel.Fine
        });

        var geometryObjects = new List<GeometryObject>();
        foreach (var geobj1 in geometryElement)
        {
            if (geobj1 is Solid || geobj1 is Mesh)
            {
                geometryObjects.Add(geobj1);
            }
            else if (geobj1 is GeometryInstance instance)
            {
                GetSolidsOrMeshes(instance.GetInstanceGeometry(), ref geometryObjects);
            }
        }
        return geometryObjects;
    }

    /// <summary>
    /// Loops on point picks. For each pick it shows the normalized vector from the picked point to
    /// the coordinate derived from the mouse position, next to the view direction. Cancelling a
    /// pick throws, which ends the loop, and the tracker is disposed on leaving.
    /// </summary>
    void TestTransient(UIApplication uiapp)
    {
        using (var activeUI = new ActiveUIViewTracker(uiapp))
        {
            var uidoc = uiapp.ActiveUIDocument;
            while (true)
            {
                try
                {
                    var p1 = uidoc.Selection.PickPoint();
                    var activeView = activeUI.GetActiveUIView();
                    if (activeView is not null)
                    {
                        var wr = activeView.GetWindowRectangle();
                        var corners = activeView.GetZoomCorners();
                        var p2 = activeUI.GetCoordinateFromMouseLocation();
                        MessageBox.Show($"{(p2 - p1).Normalize()} | {uidoc.ActiveView.ViewDirection}");
                    }
                }
                catch (Exception)
                {
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Draws a line given in view coordinates: 10 along the view's right axis and 20 along its up
    /// direction, starting at the view origin.
    /// </summary>
    void ViewTransform(UIApplication uiapp)
    {
        var doc = uiapp.ActiveUIDocument.Document;
        var view = uiapp.ActiveUIDocument.Document.ActiveView;
        // Starts from a copy of a translation to the view origin, then replaces the three basis
        // vectors with the view's axes.
        Transform t = new Transform(Transform.CreateTranslation(view.Origin));
        t.BasisY = view.UpDirection;
        t.BasisZ = view.ViewDirection;
        // X = Up × ViewDirection gives a right-handed basis, since X = Y × Z.
        XYZ xAxis = view.UpDirection.CrossProduct(view.ViewDirection);
        t.BasisX = xAxis;
        var tinv = t.Inverse;

        using (var ts = new Transaction(doc, "test"))
        {
            ts.Start();

            // t maps view-space points to model coordinates, so XYZ.Zero lands on view.Origin.
            var line = Line.CreateBound(t.OfPoint(XYZ.Zero), t.OfPoint(new XYZ(10, 20, 0)));

            MessageBox.Show(doc.Create.NewDetailCurve(view, line).Id.ToString());

            ts.Commit();
        }
    }

    /// <summary>
    /// Shows a small window and hooks Idling. Each Idling event restarts the one-second timer, so a
    /// tick fires only after a full second with no further Idling.
    /// </summary>
    void IdlingTest(UIApplication uiapp)
    {
        window = new System.Windows.Window() { Width = 100, Height = 100 };
        // AssignCurrentProcessAsOwner is called before Show.
        window.AssignCurrentProcessAsOwner();
        window.Show();

        uiapp.Idling += Uiapp_Idling1;

        // Each call adds the Tick handler once more.
        windowTimer.Interval = 1000;
        windowTimer.Tick += WindowTimer_Tick;
    }

    /// <summary>
    /// Stops first, so one start gives exactly one tick, then increments the counter and shows it
    /// in the title.
    /// </summary>
    private void WindowTimer_Tick(object sender, EventArgs e)
    {
        windowTimer.Stop();
        if (number > 1000000)
            number = 0;

        number++;

        // Tick already runs on the UI thread, and Dispatcher.Invoke runs the title update
        // synchronously there.
        window.Dispatcher.Invoke(() => window.Title = number.ToString());
    }

    private void Timer_Elapsed(object sender, ElapsedEventArgs e)
    {
        timer.Stop();
    }

    /// <summary>
    /// Stop followed by Start resets the countdown on every Idling event. Once the window is gone
    /// or hidden, the handler removes itself from Idling.
    /// </summary>
    private void Uiapp_Idling1(object sender, Autodesk.Revit.UI.Events.IdlingEventArgs e)
    {
        windowTimer.Stop();
        if (window is null || window.Visibility != System.Windows.Visibility.Visible)
        {
            (sender as UIApplication).Idling -= Uiapp_Idling1;
            return;
        }
        windowTimer.Start();
    }

    /// <summary>
    /// Inside a topography edit scope, moves a picked element in one transaction, adds two picked
    /// points in another, and commits the scope with a failure preprocessor.
    /// </summary>
    void TopoEditTest(UIDocument uidoc, Document doc)
    {
        var topo = doc.GetElement(uidoc.Selection.PickObject(ObjectType.Element, "topo")) as Autodesk.Revit.DB.Architecture.TopographySurface;
        using (var editscope = new Autodesk.Revit.DB.Architecture.TopographyEditScope(doc, "Edit"))
        {
            // The scope has to be started on the surface before the transactions that edit it.
            editscope.Start(topo.Id);
            using (var ts = new Transaction(doc, "edit"))
            {
                ts.Start();

                try
                {
                    var r = uidoc.Selection.PickObject(ObjectType.Face, "Pick obj");

                    var element = doc.GetElement(r);
                    // Moves the element by 2 along X, in Revit's internal units (feet). Any
                    // failure here, including a cancelled pick or an element without a location,
                    // is swallowed and the transaction still commits.
                    element.Location.Move(new XYZ(2, 0, 0));

                    MessageBox.Show($"{element?.Name} {element?.GetType()}");
                }
                catch
                {

                }

                ts.Commit();
            }

            using (var ts = new Transaction(doc, "edit"))
            {
                ts.Start();

                var p2 = uidoc.Selection.PickPoint("P2");
                // Each picked point is added separately; a cancelled pick throws out of the
                // method.
                topo.AddPoints(new[] { p2 });

                p2 = uidoc.Selection.PickPoint("P2");
                topo.AddPoints(new[] { p2 });

                ts.Commit();
            }

            // Commits the whole edit scope, passing FailurePreproccessor to handle failures raised
            // during the commit.
            editscope.Commit(new FailurePreproccessor());
        }
    }


    /// <summary>
    /// Formats a timestamp with the point and discards the string.
    /// </summary>
    private void Mt_MouseChanged(object sender, System.Drawing.Point p, System.Windows.Forms.MouseButtons buttons)
    {
        _ = $"{DateTime.Now} : {p}";
    }

    /// <summary>
    /// Formats a timestamp with the current mouse position and discards the string.
    /// </summary>
    void Uiapp_Idling(object sender, Autodesk.Revit.UI.Events.IdlingEventArgs e)
    {
        _ = $"{DateTime.Now}:{System.Windows.Forms.Control.MousePosition}";
    }

    /// <summary>
    /// Asks for a floor and draws its sketch boundary as detail lines, after flattening the
    /// boundary to elevation 0 and tessellating it.
    /// </summary>
    void TestGetSketch(UIDocument uidoc)
    {
        // Reads the first sketch found for the element and throws when there is none. Every
        // profile curve array becomes a list of curves passed through ChangeCurveElevation with 0.
        List<List<Curve>> GetBoundaryCurves2D(Element element)
        {
            var sketch = GeometryUtil.GetSketch(element)?.FirstOrDefault();
            if (sketch is null)
                throw new Exception("Can not get boundary sketch");

            // One inner list per profile loop, in sketch order.
            return sketch.Profile.Cast<CurveArray>()
                .Select(x => x.Cast<Curve>().Select(l => GeometryUtil.ChangeCurveElevation(l, 0)).ToList())
                .ToList();
        }

        List<List<XYZ>> GetTesellatedBoundaries2D(List<List<Curve>> boundaries)
        {
            return boundaries.Select(bdr =>
            {
                // Skips each curve's first tessellated point, which repeats the previous curve's
                // last point in a connected loop. Example: curves with 3 and 2 points give 2 + 1 =
                // 3 points, before closing.
                var points = bdr.SelectMany(n => n.Tessellate().Skip(1)).ToList();
                // Appending the first point closes the polyline, so the last segment returns to
                // the start; an empty boundary stays empty.
                if (points.Any())
                    points.Add(points[0]);
                return points;
            }).ToList();
        }

        var p1 = uidoc.Selection.PickObject(ObjectType.Element);

        var doc = uidoc.Document;
        var myFloor = doc.GetElement(p1) as Floor;

        var bdrs = GetTesellatedBoundaries2D(GetBoundaryCurves2D(myFloor));
        using (var ts = new Transaction(uidoc.Document, "remove pnt"))
        {
            ts.Start();

            foreach (var item in bdrs)
            {
                // Count − 1 segments joining each point to the next; the closing point makes the
                // last one close the loop.
                for (int i = 0; i < item.Count - 1; i++)
                {
                    using (var line = Line.CreateBound(item[i], item[i + 1]))
                    {
                        doc.Create.NewDetailCurve(doc.ActiveView, line);
                    }
                }
            }
            ts.Commit();
        }
    }

    /// <summary>
    /// Asks for a detail curve and draws the tolerance-limited tessellation from TessellateCurve,
    /// with a maximum deviation of 0.26 internal units, as detail lines.
    /// </summary>
    void TestTessellateCurve(UIDocument uidoc)
    {
        var p1 = uidoc.Selection.PickObject(ObjectType.Element);

        var doc = uidoc.Document;
        var curve = doc.GetElement(p1) as DetailCurve;
        var tesellated = new TessellateCurve().Tessellate(curve.GeometryCurve, 0.26);

        using (var ts = new Transaction(uidoc.Document, "remove pnt"))
        {
            ts.Start();

            for (int i = 0; i < tesellated.Count - 1; i++)
            {
                using (var line = Line.CreateBound(tesellated[i], tesellated[i + 1]))
                {
                    doc.Create.NewDetailCurve(doc.ActiveView, line);
                }
            }

            ts.Commit();
        }
    }

    /// <summary>
    /// Parses two fixed stable reference strings and resolves their geometry objects. The results
    /// are not kept, and a string that cannot be parsed throws.
    /// </summary>
    void TestCADStableRep(Document doc)
    {
        Reference.ParseFromStableRepresentation(doc,
        "2cdb3dc6-d863-4de9-97d7-838d6861d697-00056026:0:INSTANCE:2cdb3dc6-d863-4de9-97d7-838d6861d697-00056009:74:39:LINEAR/5")
            .GetGeometryObject(doc);
        Reference.ParseFromStableRepresentation(doc,
        "2cdb3dc6-d863-4de9-97d7-838d6861d697-00056026:0:INSTANCE:2cdb3dc6-d863-4de9-97d7-838d6861d697-00056009:74:40:LINEAR/10")
            .GetGeometryObject(doc);
    }

    /// <summary>
    /// Depth-first search for the solid face or edge whose stable representation equals the given
    /// string. Each instance transform is pushed on the way in and popped on a miss, so on success
    /// the stack holds the transforms from the outermost instance (bottom) to the innermost (top).
    /// </summary>
    static bool GetTransformStackForObject(Stack<Transform> tstack, GeometryElement geo, Document doc, string stable_representation)
    {
        bool found_it = false;
        foreach (GeometryObject geob in geo)
        {
            GeometryInstance inst = geob as GeometryInstance;
            if (null != inst)
            {
                tstack.Push(inst.Transform);

                // Symbol geometry is untransformed, which is why the transforms are collected
                // separately.
                found_it = GetTransformStackForObject(tstack, inst.GetSymbolGeometry(), doc, stable_representation);
                if (found_it)
                {
                    return found_it;
                }

                tstack.Pop();
            }
            else
            {
                Solid solid = geob as Solid;
                if (null != solid)
                {
                    // The suffix decides whether faces or edges are compared; with neither suffix,
                    // a solid is never matched.
                    bool isFace = stable_representation.EndsWith("SURFACE");
                    bool isEdge = stable_representation.EndsWith("LINEAR");

                    if (isFace && 0 < solid.Faces.Size)
                    {
                        foreach (Face face in solid.Faces)
                        {
                            Reference faceRef = face.Reference;

                            if (faceRef.ConvertToStableRepresentation(doc).Equals(stable_representation))
                            {
                                return true;
                            }
                        }
                    }

                    if (isEdge && 0 < solid.Edges.Size)
                    {
                        foreach (Edge edge in solid.Edges)
                        {
                            Reference edgeRef = edge.Reference;

                            if (edgeRef.ConvertToStableRepresentation(doc).Equals(stable_representation))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Tessellates a curve so that the polyline keeps within a maximum deviation. The curve's
    /// default tessellation is split where its turning direction changes, and each run is then
    /// thinned.
    /// </summary>
    class TessellateCurve
    {
        public List<XYZ> Tessellate(Curve curve, double maxDeviation)
        {
            // A line needs no intermediate points: just its two end points.
            if (curve is Line line)
            {
                return new List<XYZ> {
                                line.GetEndPoint(0),
                                line.GetEndPoint(1)
                            };
            }

            var tessellatedCurve = curve.Tessellate().ToList();

            // The split never yields an empty list, so points is set by the first run and stays
            // non-null.
            var curvePoints = ChopPointsByDirection(tessellatedCurve);

            List<XYZ> points = null;
            // Distances are compared squared, so the tolerance is squared once here.
            var tessellationToleranceSquared = maxDeviation * maxDeviation;
            foreach (var curvePoint in curvePoints)
            {
                var tempres = Tessellate(curvePoint, tessellationToleranceSquared);
                if (points is null)
                {
                    points = tempres;
                    continue;
                }
                // Every run after the first starts on the point that ended the previous run, so
                // that point is skipped.
                points.AddRange(tempres.Skip(1));
            }

            return points;
        }

        /// <summary>
        /// Keeps the first point, then extends a candidate chord two points at a time while the one
        /// point halfway along it stays within tolerance. When that point strays, the last accepted
        /// end is kept and becomes the new start. Only that middle index is tested, not every point
        /// in between.
        /// </summary>
        List<XYZ> Tessellate(List<XYZ> points, double maxDeviationSquared)
        {
            // Runs of up to two points have nothing to remove and are copied as they are.
            if (points.Count < 3)
                return points.ToList();

            var result = new List<int> { 0 };
            int starting_index = 0;
            int ending_index = starting_index + 1;
            int following_index = starting_index + 2;

            XYZ start_point = points[starting_index];

            while (following_index < points.Count)
            {
                XYZ potential_ending_point = points[following_index];

                //find the farthest middle point between the start and potential ending point
                int furthest_middle_point = (following_index + starting_index) / 2;
                // Example: start 0 and candidate 4 test point index 2; start 2 and candidate 5
                // test index 3, as integer division rounds down.
                XYZ middle_point = points[furthest_middle_point];

                // Squared distance from the middle point to the chord from the start to the
                // candidate, clamped to the chord's ends.
                double Distance2 = DistanceToSquared(middle_point, start_point, potential_ending_point);

                if (Distance2 > maxDeviationSquared)
                {
                    // the potential ending point is too jagged.  Add the previous point
                    // to the list and look forward to see if THAT is too jagged.
                    result.Add(ending_index);
                    // The kept point becomes the new start, and the search resumes with the next
                    // two points.
                    start_point = points[ending_index];
                    starting_index = ending_index;
                    ending_index = starting_index + 1;
                    following_index = starting_index + 2;
                }
                else
                {
                    //the potential ending point is swervy but still within tolerance
                    // wait to see if future potential ending points are also swervy!
                    ending_index = following_index;
                    // Collinear trace over indices 0..6: candidates 2, 4 and 6 all pass, following
                    // becomes 8 ≥ 7, and the result is [0, 6].
                    following_index = following_index + 2;
                }

                // Once no further candidate exists, the last point is appended unless it is
                // already the final entry.
                if (following_index >= points.Count)
                {
                    if (result[result.Count - 1] == points.Count - 1)
                        break;
                    result.Add(points.Count - 1);
                    break;
                }
            }

            return result.Select(x => points[x]).ToList();
        }

        /// <summary>
        /// Cuts a point list into runs that each bend one way only. Split points close a run and
        /// also start the next one.
        /// </summary>
        List<List<XYZ>> ChopPointsByDirection(List<XYZ> points)
        {
            // nothing to split
            if (points.Count <= 3)
            {
                // With three points or fewer, a single turn is all there is, so the list is
                // returned whole.
                return new List<List<XYZ>> { points };
            }

            // Indices where runs start or end; index 0 always starts the first run.
            var result = new List<int> { 0 };

            int index = 1;
            // Turning side at points[1], from the chord points[0]→points[1] to points[2]; values
            // within 1e−7 of zero count as straight.
            var side = Side2dOfPoint(points[index + 1], points[index - 1], points[index]);
            if (Math.Abs(side) < 0.0000001)
                side = 0;
            index++;
            // Walks each interior index and compares its turning side with the previous one.
            while (true)
            {
                // At the last interior index the final point index closes the last run, unless it
                // is already recorded.
                if (index >= points.Count - 1) // break
                {
                    if (result[result.Count - 1] == index)
                        break;
                    result.Add(index);
                    break;
                }


                //Make sure the swerving condition hasn't changed
                var side2 = Side2dOfPoint(points[index + 1], points[index - 1], points[index]);
                // Near-zero cross products count as straight, so numerical noise does not produce
                // extra splits.
                if (Math.Abs(side2) < 0.0000001) // approximately equal to 0
                    side2 = 0;
                // A split is made when the sign changes: straight to turning, left to right or
                // straight, or right to left or straight. Two straight readings in a row do not
                // split.
                if (side == 0)
                {
                    if (side2 != 0)
                    {
                        result.Add(index);
                    }
                }
                else if (side < 0)
                {
                    if (side2 >= 0)
                    {
                        result.Add(index);
                    }
                }
                else
                {
                    if (side2 <= 0)
                    {
                        result.Add(index);
                    }
                }

                side = side2;
                index++;
            }

            // divide points
            var res = new List<List<XYZ>>();
            // Ranges include both boundary indices, so neighbouring runs share their split point.
            // Boundaries [0, 4, 9] give points 0..4 and 4..9.
            for (index = 0; index < result.Count - 1; index++)
            {
                res.Add(points.GetRange(result[index], result[index + 1] - result[index] + 1));
            }

            return res;
        }

        /// <summary>
        /// z-component of (point − lineStart) × (lineEnd − lineStart), using X and Y only. It is
        /// positive when the point lies to the right of the line direction: start (0,0), end (1,0)
        /// and point (0,1) give −1.
        /// </summary>
        double Side2dOfPoint(XYZ point, XYZ lineStart, XYZ lineEnd)
        {
            return ((point.X - lineStart.X) * (lineEnd.Y - lineStart.Y) -
                    (point.Y - lineStart.Y) * (lineEnd.X - lineStart.X));
        }

        /// <summary>
        /// Squared 3D distance; comparing squares avoids a square root.
        /// </summary>
        double DistanceToSquared(XYZ point, XYZ otherPoint)
        {
            var dx = point.X - otherPoint.X;
            var dy = point.Y - otherPoint.Y;
            var dz = point.Z - otherPoint.Z;
            return (dx * dx) + (dy * dy) + (dz * dz);
        }

        /// <summary>
        /// Squared distance from a point to a segment, clamped to the segment's ends.
        /// </summary>
        double DistanceToSquared(XYZ point, XYZ lineStart, XYZ lineEnd)
        {
            var dist = DistanceToSquared(lineStart, lineEnd);

            // A zero-length segment is treated as a single point.
            if (dist == 0)
                return DistanceToSquared(point, lineStart);

            // Parameter of the perpendicular foot along the segment: 0 at lineStart and 1 at
            // lineEnd.
            var projectionParam = (point - lineStart).DotProduct(lineEnd - lineStart) / dist;

            // Clamped to [0, 1]. Example: point (2,1,0) on segment (0,0,0)–(1,0,0) gives parameter
            // 2, clamped to 1, so the foot is (1,0,0) and the squared distance is 2.
            var parameter = Math.Max(0, Math.Min(1, projectionParam));

            var projection = lineStart + parameter * (lineEnd - lineStart);

            return DistanceToSquared(point, projection);
        }
    }

    /// <summary>
    /// Holds one settable property for each Revit point or curve type, with no behaviour of its
    /// own.
    /// </summary>
    class MyClass
    {
        public XYZ XYZ { get; set; }
        public Line Line { get; set; }
        public Arc Arc { get; set; }
        public HermiteSpline HermiteSpline { get; set; }
        public NurbSpline NurbSpline { get; set; }
        public Ellipse Ellipse { get; set; }
    }
}
