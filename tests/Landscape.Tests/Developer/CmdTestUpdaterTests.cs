/*
 * Runs the topography-by-edge command end to end. The command picks a topography surface and then
 * a top edge of a floor, adds points along that edge to the surface, stores the edge on the floor
 * and registers the floor with the updater. The surface lies at 0 and the 3×3 floor's level at 1,
 * and the test checks the added points, their height, the stored reference and the trigger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using ExtensibleStorageExtension.SimpleXData;
using Landscape.Testing;
using Landscape.TopoByEdge;
using Xunit;

namespace Landscape.Tests.Developer
{
    // The external-event queue is process-wide: its users don't run side by side.
    [Collection("ExternalEvent")]
    public class CmdTestUpdaterTests
    {
        [Fact]
        public void Points_go_along_the_picked_edge_and_the_floor_remembers_it_for_the_updater()
        {
            var application = new Application();
            var doc = application.NewDocument();
            TopographySurface topo;
            Floor floor;
            using (var t = new Transaction(doc, "site"))
            {
                t.Start();
                topo = TopographySurface.Create(doc, new List<XYZ> { new XYZ(-10, -10, 0), new XYZ(10, -10, 0), new XYZ(10, 10, 0), new XYZ(-10, 10, 0) });
                var type = doc.AddElement(new FloorType("F", 0.5));
                floor = Floor.Create(doc, new List<CurveLoop> { CurveLoop.Create(SharedCode.Shapes.Rectangle(0, 0, 3, 3)) }, type.Id, Level.Create(doc, 1).Id);
                t.Commit();
            }
            // Picks the top edge on the floor's y 0 side, from x 0 to x 3; references are computed
            // so that the edge has one to pick and store.
            var edge = floor.get_Geometry(new Options { ComputeReferences = true }).OfType<Solid>().SelectMany(s => s.Edges.Cast<Edge>())
                .First(e => e.AsCurve().GetEndPoint(0).Z == 1 && e.AsCurve().GetEndPoint(1).Z == 1 && e.AsCurve().GetEndPoint(0).Y == 0 && e.AsCurve().GetEndPoint(1).Y == 0);
            var uiapp = new UIApplication(application) { ActiveAddInId = new AddInId(Guid.NewGuid()), ActiveUIDocument = new UIDocument(doc) };
            // Queued in the order the command picks: the topography first, then the edge.
            uiapp.ActiveUIDocument.Selection.QueuePick(new Reference(topo));
            uiapp.ActiveUIDocument.Selection.QueuePick(edge.Reference);

            string message = "";
            Assert.Equal(Result.Succeeded, new CmdTestUpdater().Execute(new ExternalCommandData(uiapp), ref message, new ElementSet()));

            var added = topo.GetPoints().Where(p => p.Y == 0 && p.X >= 0 && p.X <= 3).OrderBy(p => p.X).ToList();
            // The 3 ft edge gets its two ends and its midpoint at 1.5.
            Assert.Equal(new[] { 0, 1.5, 3 }, added.Select(p => Math.Round(p.X, 9)));
            // The edge is at z 1 and the points are at −1, so they go 2 below the picked edge.
            Assert.All(added, p => Assert.Equal(-1, p.Z, 9));
            var stored = floor.GetXData<TopoByEdgeUpdaterXData>(TopoByEdgeUpdaterXData.GetJsonSetting());
            // The data is keyed first by topography unique id, then by the edge's stable
            // reference.
            Assert.Contains(edge.Reference.ConvertToStableRepresentation(doc), stored.Topo_Settings[topo.UniqueId].Keys);
            Assert.Contains(UpdaterRegistry.GetTriggers(TopoByEdgeUpdater.Instance.GetUpdaterId()), t => t.ElementIds?.Contains(floor.Id) == true);
        }
    }
}
