/*
 * Exercises DrapeFamilyService. A drape moves family instances up or down onto a host's top plus
 * an offset and tags each one with DrapeFamilyXData holding the host id, the offset and the offset
 * parameter name. An update reads that data back to follow a moved host or, if asked, to search
 * for a new one. Each test gets its own document from the constructor, holding one planting symbol
 * and a 3D view type. Floors are 10×10 with their top at their level's elevation, and every model
 * edit runs through Run in its own transaction.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DA.WPF;
using ExtensibleStorageExtension.SimpleXData;
using Landscape.DrapeFamily.Models;
using Landscape.DrapeFamily.Services;
using Landscape.Tests.SharedCode;
using Xunit;

namespace Landscape.Tests.DrapeFamily
{
    public class DrapeFamilyTests
    {
        private readonly Document doc;
        private readonly DrapeFamilyService service;
        private FamilySymbol symbol;

        public DrapeFamilyTests()
        {
            var app = new Application();
            doc = app.NewDocument();
            service = new DrapeFamilyService(new UnitConverter(new UIApplication(app) { ActiveUIDocument = new UIDocument(doc) }));
            Run(() =>
            {
                var family = doc.AddElement(new Family("Tree", doc.Settings.Categories.get_Item(BuiltInCategory.OST_Planting), FamilyPlacementType.OneLevelBased));
                symbol = doc.AddElement(new FamilySymbol(family, "T1"));
                symbol.Activate();
                doc.AddElement(new ViewFamilyType("3D", ViewFamily.ThreeDimensional));
            });
        }

        private void Run(System.Action action)
        {
            using var t = new Transaction(doc, "t");
            t.Start();
            action();
            t.Commit();
        }

        /// <summary>
        /// Each call adds a fresh floor type and a level at the given top; x1 sets the width along
        /// X and is 10 by default.
        /// </summary>
        private Floor AddFloor(double top, double x1 = 10) => Floor.Create(doc, new List<CurveLoop> { CurveLoop.Create(Shapes.Rectangle(0, 0, x1, 10)) }, doc.AddElement(new FloorType("F", 1)).Id, Level.Create(doc, top).Id);

        private FamilyInstance AddInstance(double x, double y, double z) => doc.Create.NewFamilyInstance(new XYZ(x, y, z), symbol, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);

        /// <summary>
        /// The height is read from the location point, which the drape moves.
        /// </summary>
        private static double Z(FamilyInstance fi) => ((LocationPoint)fi.Location).Point.Z;

        [Fact]
        public void An_instance_moves_onto_the_chosen_floor_plus_the_offset_and_records_its_host()
        {
            Floor floor = null;
            FamilyInstance instance = null;
            Run(() => { floor = AddFloor(3); instance = AddInstance(5, 5, 0); });
            // With DetectHost off, the host list passed to the call decides the host; each pair
            // has a null link because the element is in this document.
            var settings = new DrapeFamilySettings { DetectHost = false, Offset = 0.5 };

            Run(() => service.DrapeFamilyInstances(new[] { instance }, settings, new (Element, RevitLinkInstance)[] { (floor, null) }, new ProgressInformation(null)));

            // The floor top of 3 plus the offset of 0.5 gives 3.5.
            Assert.Equal(3.5, Z(instance), 9);
            var xdata = instance.GetXData<DrapeFamilyXData>();
            Assert.Equal(floor.UniqueId, xdata.HostId);
            Assert.Equal(0.5, xdata.Offset);
            // A fixed offset is saved with an empty parameter name.
            Assert.Equal("", xdata.OffsetParameterName);
        }

        [Fact]
        public void Update_follows_the_raised_host_with_the_saved_offset()
        {
            Floor floor = null;
            FamilyInstance instance = null;
            Run(() => { floor = AddFloor(3); instance = AddInstance(5, 5, 0); });
            Run(() => service.DrapeFamilyInstances(new[] { instance }, new DrapeFamilySettings { DetectHost = false, Offset = 0.5 }, new (Element, RevitLinkInstance)[] { (floor, null) }, new ProgressInformation(null)));
            // Raising the floor by 1 puts its top at 4.
            Run(() => ElementTransformUtils.MoveElement(doc, floor.Id, new XYZ(0, 0, 1)));

            var drapedInstances = SelectionService.GetAllDrapedFamilyInstances(new UIDocument(doc));
            // UpdateOffset is off, so the saved 0.5 is kept and the 9 given here is not used: 4 +
            // 0.5 = 4.5.
            Run(() => service.UpdateDrapedFamilyInstances(drapedInstances, new DrapeFamilySettings { UpdateOffset = false, Offset = 9 }, new ProgressInformation(null)));

            Assert.Equal(4.5, Z(instance), 9);
        }

        [Fact]
        public void Update_without_the_saved_host_searches_the_categories_takes_the_new_offset_and_skips_undraped_instances()
        {
            Floor upper = null, lower = null;
            FamilyInstance draped = null, plain = null;
            // Both instances start at 4, above both floors; only the instance named draped is
            // draped, onto the upper floor.
            Run(() => { upper = AddFloor(3); lower = AddFloor(-2); draped = AddInstance(5, 5, 4); plain = AddInstance(6, 6, 4); });
            Run(() => service.DrapeFamilyInstances(new[] { draped }, new DrapeFamilySettings { DetectHost = false }, new (Element, RevitLinkInstance)[] { (upper, null) }, new ProgressInformation(null)));
            // Deleting the saved host forces the update to search the given categories.
            Run(() => doc.Delete(upper.Id));
            var settings = new DrapeFamilySettings { DetectHostWhenUpdate = true, UpdateOffset = true, Offset = 0.2, Categories = { BuiltInCategory.OST_Floors } };

            Run(() => service.UpdateDrapedFamilyInstances(new[] { draped, plain }, settings, new ProgressInformation(null)));

            // The lower top of −2 plus the new offset of 0.2 gives −1.8, and the data now names
            // the lower floor with an offset of 0.2.
            Assert.Equal(-1.8, Z(draped), 9);
            Assert.Equal(lower.UniqueId, draped.GetXData<DrapeFamilyXData>().HostId);
            Assert.Equal(0.2, draped.GetXData<DrapeFamilyXData>().Offset);
            // An instance without drape data stays where it was and gets no data.
            Assert.Equal(4, Z(plain));
            Assert.Null(plain.GetXData<DrapeFamilyXData>());
        }

        [Fact]
        public void Detected_hosts_are_searched_upwards_first_then_around_the_point_and_unplaced_instances_are_selected()
        {
            FamilyInstance between = null, nearEdge = null, withinTolerance = null, away = null;
            Run(() =>
            {
                AddFloor(3);
                AddFloor(-2);
                between = AddInstance(5, 5, 0);
                // These lie just past the floors' edge at x 10, by 0.03 and by 0.2; the last one
                // is 2 away.
                nearEdge = AddInstance(10.03, 5, 0);
                withinTolerance = AddInstance(10.2, 5, 0);
                away = AddInstance(12, 5, 0);
            });
            var settings = new DrapeFamilySettings { Categories = { BuiltInCategory.OST_Floors } };

            Run(() => service.DrapeFamilyInstances(new[] { between, nearEdge, withinTolerance, away }, settings, null, new ProgressInformation(null)));

            // From 0 the search finds the floor above (top 3) before the one below (top −2). The
            // instances at 10.03 and 10.2 still land on it, so the search reaches at least 0.2
            // past the edge; it does not reach 2, since the one at 12 stays at 0.
            Assert.Equal(new[] { 3.0, 3.0, 3.0, 0.0 }, new[] { between, nearEdge, withinTolerance, away }.Select(Z));
            // The one instance left unplaced ends up as the UI selection.
            Assert.Equal(new[] { away.Id }, new UIDocument(doc).Selection.GetElementIds());
        }

        [Fact]
        public void The_offset_comes_from_an_instance_or_a_type_parameter_and_falls_back_to_the_fixed_offset()
        {
            Floor floor = null;
            FamilyInstance byLength = null, byText = null, byBadText = null;
            Run(() =>
            {
                floor = AddFloor(3);
                byLength = AddInstance(2, 2, 0);
                byText = AddInstance(5, 5, 0);
                byBadText = AddInstance(8, 8, 0);
                foreach (var (fi, h) in new[] { (byLength, 0.7), (byText, 0.0), (byBadText, 0.0) }) fi.AddParameter("H", h, SpecTypeId.Length);
                symbol.AddParameter("T", "1.5");
                symbol.SetParameter((BuiltInParameter)(-1002002), "x", "Ignored");
            });
            // Instance parameters are listed by name and type parameters with a "[Type] " prefix,
            // so T shows as "[Type] T".
            Assert.Equal(new[] { "Comments", "H", "[Type] T" }, ParameterService.GetValidParameters(new[] { byLength, byText }));
            var instanceParam = new DrapeFamilySettings { DetectHost = false, Offset = 0.1, IsOffsetFromParam = true, OffsetParameterName = "H" };
            var hosts = new (Element, RevitLinkInstance)[] { (floor, null) };

            Run(() => service.DrapeFamilyInstances(new[] { byLength }, instanceParam, hosts, new ProgressInformation(null)));
            instanceParam.OffsetParameterName = "[Type] T";
            Run(() => service.DrapeFamilyInstances(new[] { byText }, instanceParam, hosts, new ProgressInformation(null)));
            // T is changed to text that is not a number, so the next drape falls back to the fixed
            // 0.1.
            Run(() => symbol.AddParameter("T", "high"));
            Run(() => service.DrapeFamilyInstances(new[] { byBadText }, instanceParam, hosts, new ProgressInformation(null)));

            // The heights are 3 + 0.7 from H, 3 + 1.5 from the type's "1.5", and 3 + 0.1 from the
            // fallback.
            Assert.Equal(new[] { 3.7, 4.5, 3.1 }, new[] { byLength, byText, byBadText }.Select(fi => System.Math.Round(Z(fi), 9)));
            // The saved name keeps the "[Type] " prefix.
            Assert.Equal("[Type] T", byText.GetXData<DrapeFamilyXData>().OffsetParameterName);
        }
    }
}
