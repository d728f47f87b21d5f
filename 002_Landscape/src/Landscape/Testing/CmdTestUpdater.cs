/*
 * A test command links a topography surface to a floor edge. It makes sure the external event
 * utility and the updater singleton exist. The user then picks a topo surface and an edge of a
 * floor, and points generated along the edge's curve are added to the topo inside a
 * TopographyEditScope. A record holding the topo's UniqueId, the curve, the stable reference and
 * the settings is appended to the floor's XData in a second transaction. The floor's id is then
 * registered as a trigger for the updater, after the points and record are in place.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ExtensibleStorageExtension;
using ExtensibleStorageExtension.SimpleXData;
using Landscape.Services.PointFromCurve;
using Landscape.TopoByEdge;
using System.Collections.Generic;
using System.Threading;
using System.Windows;

namespace Landscape.Testing
{
    [Transaction(TransactionMode.Manual)]
    public class CmdTestUpdater : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;
            // The utility is initialized once, with the synchronization context of the thread
            // running this command.
            if (ExternalEventUtility.Uiapp == null)
                ExternalEventUtility.Initialize(commandData.Application, SynchronizationContext.Current);

            if (TopoByEdgeUpdater.Instance == null)
            {
                TopoByEdgeUpdater.Instance = new TopoByEdgeUpdater(commandData.Application);
            }
            // Anything other than a TopographySurface casts to null and ends the command as
            // Cancelled.
            var topo = doc.GetElement(uidoc.Selection.PickObject(ObjectType.Element, "topo")) as TopographySurface;
            if (topo == null)
                return Result.Cancelled;

            // The filter accepts only Floor elements and every reference, and it keeps geometry
            // that is an Edge or a Curve.
            var reference = uidoc.Selection.PickObject(ObjectType.Edge, new CustomSelectionFilter
                                    (
                                        e => e is Floor,
                                        (e, r, p) => true,
                                        g => g is Edge || g is Curve,
                                        null
                                    ), "Edge1");
            var edge = reference.GetGeometryObject(doc) as Edge;
            Curve curve = edge.AsCurve();

            Element e = doc.GetElement(reference);
            // The same settings object both generates the points now and is stored in the XData
            // record, so the saved record matches what was added.
            var settings = new PointFromCurveSettings()
            {
                IsAddPointOnLine = true,
                LineSpacing = 1.5,
                IsAddPointOnCurve = true,
                CurveSpacing = 1,
                VerticalOffset = -2
            };

            // Existing XData on the floor is read and extended, so repeated runs on the same floor
            // append records instead of replacing them.
            var xData = e.GetXData<TopoByEdgeUpdaterXData>(TopoByEdgeUpdaterXData.GetJsonSetting()) ??
                new TopoByEdgeUpdaterXData();

            xData.Add(topo.UniqueId, curve, reference.ConvertToStableRepresentation(doc), null, settings);

            // The edit scope must be started on the topo before AddPoints. The inner transaction
            // runs within the scope, and the scope commits with a failure preprocessor.
            using (TopographyEditScope editScope = new TopographyEditScope(doc, "Edit points"))
            {
                editScope.Start(topo.Id);
                using (Transaction tr = new Transaction(doc, "doc"))
                {
                    tr.Start();
                    var points = PointFromCurveService.GetPoints(curve, settings);
                    topo.AddPoints(points);
                    tr.Commit();
                }
                editScope.Commit(new FailurePreproccessor(null));
            }

            // The XData is written in its own transaction, after the edit scope has been
            // committed.
            using(Transaction tr = new Transaction(doc, "doc"))
            {
                tr.Start();
                e.SetXData(xData, TopoByEdgeUpdaterXData.GetJsonSetting());
                tr.Commit();
            }

            // Registering the floor as a trigger is the last step, once its XData record is saved.
            TopoByEdgeUpdater.Instance.AddTriggerForUpdater(doc, new List<ElementId> { e.Id });

            return Result.Succeeded;
        }

        /// <summary>
        /// This handler unregisters the updater by the singleton's id, so Instance must be non-null
        /// when it runs.
        /// </summary>
        private void UnregisterSectionUpdaterOnClose(object sender, DocumentClosingEventArgs e)
        {
            UpdaterRegistry.UnregisterUpdater(TopoByEdgeUpdater.Instance.GetUpdaterId());
        }
    }
}
