/*
 * A helper wraps an application-level mouse hook, and a Revit external command uses it for
 * testing. MouseTracking subscribes to the mouse move, drag-started and drag-finished events in
 * its constructor and detaches them in Dispose. The command nests a view tracker, a transient
 * graphics manager and a grip manager in using blocks. Inside them it builds a polycurve from a
 * line and an arc, attaches a combined curve-and-vertical grip to it, and then blocks in an
 * element pick prompt. The private helpers each open their own transaction to draw test model
 * curves.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

using ZENBERA.Revit.ObjectGrips;
using ZENBERA.Revit.TransientGraphics;

using Gma.System.MouseKeyHook;

using System;
using System.Linq;
using System.Windows.Input;
using System.Windows;

namespace Landscape
{
    internal class MouseTracking : IDisposable
    {
        /// <summary>
        /// The hook object that owns the three subscriptions. It is created in the constructor and
        /// disposed only in Dispose, after every handler is removed.
        /// </summary>
        IKeyboardMouseEvents m_GlobalHook;
        public MouseTracking()
        {
            // AppEvents hooks input for the current application only, not system-wide.
            m_GlobalHook = Hook.AppEvents();
            m_GlobalHook.MouseMove += M_GlobalHook_MouseMove;
            m_GlobalHook.MouseDragStarted += M_GlobalHook_MouseDragStarted;
            m_GlobalHook.MouseDragFinished += M_GlobalHook_MouseDragFinished;
        }

        private void M_GlobalHook_MouseDragFinished(object sender, System.Windows.Forms.MouseEventArgs e)
        {
        }

        private void M_GlobalHook_MouseDragStarted(object sender, System.Windows.Forms.MouseEventArgs e)
        {
        }

        private void M_GlobalHook_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
        {
        }

        public void Dispose()
        {
            // The handlers are removed before the hook is disposed, so the hook holds no delegates
            // back to this object.
            m_GlobalHook.MouseMove -= M_GlobalHook_MouseMove;
            m_GlobalHook.MouseDragStarted -= M_GlobalHook_MouseDragStarted;
            m_GlobalHook.MouseDragFinished -= M_GlobalHook_MouseDragFinished;
            m_GlobalHook.Dispose();
        }
    }
    /// <summary>
    /// Manual mode lets the private helpers start and commit their own Transaction objects.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CMD_Test_MouseTracking : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication uiapp = commandData.Application;
            UIDocument uidoc = commandData.Application.ActiveUIDocument;

            try
            {
                // The tracker is created first because both managers take it. The nested using
                // blocks dispose it last, after the grip and graphics managers.
                using (var activeUIViewTracker = new ActiveUIViewTracker(uiapp))
                {
                    using (TransientGraphicsManager tgmgr = new TransientGraphicsManager(uiapp, activeUIViewTracker))
                    {
                        using (GripManager gripMgr = new GripManager(activeUIViewTracker))
                        {
                            // Line from (0,0,0) to (100,0,0). Arc.Create takes two end points and
                            // a point on the arc, so the arc runs from (0,0,0) to (0,100,0)
                            // through (-80,50,0).
                            Line line1 = Line.CreateBound(XYZ.Zero, XYZ.BasisX * 100 );
                            Arc arc = Arc.Create(XYZ.Zero, XYZ.BasisY * 100, XYZ.BasisY * 50 + XYZ.BasisX * -80);

                            var poly = new PolyCurve(new Curve[] { line1, arc});
                            // The grip is built from both managers and the polycurve. Nothing
                            // later in this method uses the variable.
                            var curveGrip = new CombinedPolyCurveAndVerticalGrip(tgmgr, gripMgr, poly);

                            try
                            {
                                // PickObject blocks until the user picks or cancels, and the
                                // element predicate passed here returns false for every element. A
                                // cancel is swallowed, so control leaves the using blocks normally
                                // and the managers are disposed.
                                var reference = uidoc.Selection.PickObject(ObjectType.Element, new CustomSelectionFilter
                                    (
                                        e => false, null, null, false
                                    ));
                            }
                            catch(Autodesk.Revit.Exceptions.OperationCanceledException)
                            {
                            }
                            catch(Exception ex)
                            {
                                // Other exceptions are rethrown to the outer catch, which shows
                                // their message.
                                throw;
                            }
                        }
                    }
                }

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // The message box is the only report of a failure; the method still returns
                // Succeeded.
                System.Windows.MessageBox.Show(ex.Message);
            }
            return Result.Succeeded;
        }



        /// <summary>
        /// The normal is (1,-1,-1)/√3, and (1,1,1)×(1,-1,-1) = (0,2,-2), which normalizes to about
        /// (0,0.707,-0.707). Both vectors are perpendicular and serve as the ellipse axes and the
        /// plane basis, so the half-ellipse from 0 to π with radii 10 and 20 lies in the sketch
        /// plane that NewModelCurve needs.
        /// </summary>
        private void TestCurve(UIDocument uidoc)
        {
            Document doc = uidoc.Document;
            using(Transaction tr = new Transaction(doc, "A"))
            {
                tr.Start();
                XYZ normal = new XYZ(1, -1, -1).Normalize();
                XYZ dir = new XYZ(1,1,1).CrossProduct(normal).Normalize();
                var a = Ellipse.CreateCurve(XYZ.Zero, 10, 20, normal, dir, 0, Math.PI);
                var plane = Plane.CreateByOriginAndBasis(XYZ.Zero, normal, dir);
                SketchPlane sp = SketchPlane.Create(doc, plane);
                doc.Create.NewModelCurve(a, sp);
                tr.Commit();
            }
        }

        /// <summary>
        /// Each top-face edge of the picked floor is projected with ProjectToPlan(0, 0.04, false).
        /// Every resulting curve is drawn on a sketch plane through the origin spanned by the X and
        /// Y axes. Null or empty projections are skipped.
        /// </summary>
        private void TestProjectEdges(UIDocument uidoc)
        {
            var reference = uidoc.Selection.PickObject(ObjectType.Element, "Floor");
            Document doc = uidoc.Document;
            Floor floor = doc.GetElement(reference) as Floor;

            using (Transaction tr = new Transaction(doc, "A"))
            {
                tr.Start();
                var edges = floor.GetTopFaceEdges();
                Plane plane = Plane.CreateByOriginAndBasis(XYZ.Zero, XYZ.BasisX, XYZ.BasisY);
                SketchPlane sp = SketchPlane.Create(doc, plane);
                foreach (var edge in edges)
                {
                    var curves = edge.AsCurve().ProjectToPlan(0, 0.04, false);
                    if(curves != null && curves.Any())
                    {
                        curves.ForEach(c => doc.Create.NewModelCurve(c, sp));
                    }
                }

                tr.Commit();
            }

        }

        private void TestOuterEdges(UIDocument uidoc)
        {
        }
    }
}
