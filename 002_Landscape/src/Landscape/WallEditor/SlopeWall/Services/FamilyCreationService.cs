using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using ExtensibleStorageExtension.SimpleXData;
using Landscape.WallEditor.SlopeWall.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Landscape.WallEditor.SlopeWall.Services
{
    /// <summary>
    /// Cuts the sloped parts of the walls with a void family: one instance per wall, tagged with
    /// the wall it cuts.
    /// </summary>
    internal class FamilyCreationService
    {
        private readonly WallProfilesManager wallProfilesManager;

        public FamilyCreationService(WallProfilesManager wallProfilesManager)
        {
            this.wallProfilesManager = wallProfilesManager;
        }

        /// <summary>
        /// Deletes the void instances made for these walls; runs in the caller's transaction.
        /// </summary>
        public void DeleteExistingFamilies(WallProfilesManager profilesManager)
        {
            var wallIds = profilesManager.Walls.Select(x => x.UniqueId).ToList();
            var doc = profilesManager.Walls.First().Document;
            var ids = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance))
                .WherePasses(typeof(VoidFamilyXData).GetExtensibleStorageFilter())
                .Where(x => wallIds.Contains(x.GetXData<VoidFamilyXData>()?.HostUniqueId))
                .Select(x => x.Id).ToList();
            if (ids.Count > 0)
                doc.Delete(ids);
        }

        /// <summary>
        /// A void per span between two points of a list: from the top profile up to topElevation and
        /// from bottomElevation up to the bottom profile, width wide across the span. A null list
        /// gets none. Opens its own transactions.
        /// </summary>
        public void CreateFamily(double width, double topElevation, List<List<(double station, XYZ point, XYZ direction)>> top,
            double bottomElevation, List<List<(double station, XYZ point, XYZ direction)>> bottom)
        {
            var doc = wallProfilesManager.Walls.First().Document;
            var app = doc.Application;
            var familyDoc = app.NewFamilyDocument(new[] { "Metric Generic Model.rft", "Generic Model.rft" }
                .Select(x => Path.Combine(app.FamilyTemplatePath, x)).First(File.Exists));
            Family family;
            try
            {
                familyDoc.RunInTransaction("Voids", () =>
                {
                    foreach (var (lists, elevation) in new[] { (top, topElevation), (bottom, bottomElevation) })
                        foreach (var points in lists ?? new())
                            for (var i = 0; i < points.Count - 1; i++)
                                AddVoid(familyDoc, points[i].point, points[i + 1].point, elevation, width);
                });
                family = familyDoc.LoadFamily(doc);
            }
            finally
            {
                familyDoc.Close(false);
            }

            doc.RunInTransaction("Slope wall voids", () =>
            {
                // A later load of a family with the same name would replace this one.
                family.Name = "Slope wall void " + Guid.NewGuid().ToString("N");
                var symbol = (FamilySymbol)doc.GetElement(family.GetFamilySymbolIds().First());
                symbol.Activate();
                foreach (var wall in wallProfilesManager.Walls)
                {
                    var instance = doc.Create.NewFamilyInstance(XYZ.Zero, symbol, StructuralType.NonStructural);
                    InstanceVoidCutUtils.AddInstanceVoidCut(doc, wall, instance);
                    instance.SetXData(new VoidFamilyXData { HostUniqueId = wall.UniqueId });
                }
            });
        }

        /// <summary>
        /// Extrudes the quadrilateral between the two points and the elevation, in the vertical
        /// plane of the span, half the width to each side.
        /// </summary>
        private static void AddVoid(Document familyDoc, XYZ point0, XYZ point1, double elevation, double width)
        {
            var side = (point1 - point0).CrossProduct(XYZ.BasisZ).Normalize();
            var corners = new[] { point0, point1, point1.ChangeElevation(elevation), point0.ChangeElevation(elevation) }
                .Select(x => x - side * width / 2).ToArray();
            var profile = new CurveArray();
            for (var i = 0; i < corners.Length; i++)
                profile.Append(Line.CreateBound(corners[i], corners[(i + 1) % corners.Length]));
            var loops = new CurveArrArray();
            loops.Append(profile);
            familyDoc.FamilyCreate.NewExtrusion(false, loops, SketchPlane.Create(familyDoc, Plane.CreateByNormalAndOrigin(side, corners[0])), width);
        }
    }
}
