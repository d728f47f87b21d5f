/*
 * Picks walls for slope editing. Valid walls are not stacked, have a vertical cross section and
 * have a location curve. The current selection is used first, filtered to valid walls, and the
 * user is prompted to pick only when none of it qualifies. A cancel, an empty result or walls that
 * do not join into one chain all return null; the last case also shows a warning.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Shared_Revit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Landscape.WallEditor.SlopeWall.Services
{
    internal class SelectionService
    {
        private readonly UIApplication uiapp;

        public SelectionService(UIApplication uiapp)
        {
            this.uiapp = uiapp;
        }
        public List<Autodesk.Revit.DB.Wall>? SelectConnectedWalls()
        {
            var uidoc = uiapp.ActiveUIDocument;
            var selectedWalls = uidoc.Selection.GetElementIds().Select(x => uidoc.Document.GetElement(x) as Wall)
                .Where(x => x != null && IsValidWall(x)).ToList();
            if (selectedWalls.Count == 0)
            {
                using var prompt = new RvtPrompt("Select connected walls to edit");

                try
                {
                    selectedWalls = uidoc.Selection.PickObjects(ObjectType.Element,
                        new CustomSelectionFilter(e => e is Wall w && IsValidWall(w)))
                        .Select(x => uidoc.Document.GetElement(x) as Wall)
                        .Where(x => x != null && IsValidWall(x)!).ToList();
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // Revit raises this when the user ends the pick with Escape.
                    return null;
                }

            }

            if (selectedWalls.Count == 0) return null;

            if (AreWallsConnected(selectedWalls))
            {
                return selectedWalls;
            }
            System.Windows.MessageBox.Show("Walls are not connected into a single chain", "Slope Wall",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }
        public bool AreWallsConnected(IEnumerable<Wall> walls)
        {
            var curves = walls.Select(x => x.Location as Autodesk.Revit.DB.LocationCurve)
                .Select(x => x?.Curve).ToArray();
            // A wall without a location curve counts as not connected.
            if (curves.Any(x => x is null)) return false;

            // Connected means the curves merge into exactly one polycurve.
            var polyCurves = PolyCurve.FromCurves(curves!);
            if (polyCurves is null || polyCurves.Count != 1)
            {
                return false;
            }
            return true;
        }
        public bool IsValidWall(Wall wall)
        {
            return !wall.IsStackedWall && wall.CrossSection == WallCrossSection.Vertical && wall.Location is Autodesk.Revit.DB.LocationCurve;
        }
    }
}
