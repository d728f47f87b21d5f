using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ExtensibleStorageExtension.SimpleXData;
using Landscape.ElementOnPath;
using Landscape.ElementOnPath.Services;
using Shared_Revit;
using Xunit;

namespace Landscape.Tests.CurbPathPlant
{
    public class ElementOnPathTests
    {
        private static ElementOnPathOptions OnLevel(Site site, int count) => new ElementOnPathOptions
        {
            NumberOfLocations = count, FamilySymbolUniqueId = site.Oak.UniqueId, IsAlongPath = true, IsNotRotate = false,
            IsTopObjects = false, IsOnLevel = true, LevelUniqueId = site.Level.UniqueId, VerticalOffset = 0.5,
        };

        private static List<FamilyInstance> Place(Site site, ModelCurve curve, ElementOnPathOptions options)
        {
            using var t = new Transaction(site.Doc, "t");
            t.Start();
            var result = new ElementOnPathServices(new RevitContext(site.CommandData)).PlaceNewFamilyInstancesOnPath(new[] { curve.GeometryCurve }, options, true);
            t.Commit();
            return result;
        }

        /// <summary>
        /// Three instances along a line on a level, turned along it, tagged as one group with the line's id;
        /// editing the group to two locations reuses two, deletes one and gives a new group id.
        /// </summary>
        [Fact]
        public void Instances_are_placed_along_the_path_and_the_group_is_relaid()
        {
            var site = new Site(3);
            ModelCurve line;
            using (var t = new Transaction(site.Doc, "t")) { t.Start(); line = site.AddLine(0, 0, 10, 0); t.Commit(); }

            var placed = Place(site, line, OnLevel(site, 3));
            Assert.Equal(new[] { (0.0, 3.5), (5.0, 3.5), (10.0, 3.5) }, placed.Select(x => (Math.Round(x.GetTotalTransform().Origin.X, 6), Math.Round(x.GetTotalTransform().Origin.Z, 6))));
            Assert.All(placed, x => Assert.True(x.GetTotalTransform().BasisY.IsAlmostEqualTo(XYZ.BasisX, 1e-9)));
            var data = placed.Select(x => x.GetXData<ElementOnPathXData>()).ToList();
            Assert.Single(data.Select(x => x.GUID).Distinct());
            Assert.Equal(new[] { line.Id.Value }, data[0].CurveElementIds);

            List<FamilyInstance> edited;
            using (var t = new Transaction(site.Doc, "t"))
            {
                t.Start();
                edited = new ElementOnPathServices(new RevitContext(site.CommandData)).EditFamilyInstancesOnPath(placed[0], OnLevel(site, 2));
                t.Commit();
            }
            Assert.Equal(2, edited.Count);
            Assert.All(edited, x => Assert.Contains(x, placed));
            Assert.Single(placed, x => !x.IsValidObject);
            Assert.Single(edited.Select(x => x.GetXData<ElementOnPathXData>().GUID).Distinct().Except(new[] { data[0].GUID }));
        }

        /// <summary>
        /// On top of a chosen floor (top at 2) with a vertical offset of 0.5, the instances stand at 2.5.
        /// </summary>
        [Fact]
        public void On_top_of_objects_the_vertical_offset_is_added_once()
        {
            var site = new Site(2);
            ModelCurve line;
            using (var t = new Transaction(site.Doc, "t")) { t.Start(); line = site.AddLine(1, 5, 9, 5); t.Commit(); }
            var options = new ElementOnPathOptions { FamilySymbolUniqueId = site.Oak.UniqueId, VerticalOffset = 0.5, ObjectIds = [new MyPair<long, long>(-1, site.Floor.Id.Value)] };

            Assert.All(Place(site, line, options), x => Assert.Equal(2.5, x.GetTotalTransform().Origin.Z, 9));
        }

        /// <summary>
        /// Spacing along a 10 ft path: fixed steps end on the end point, random steps stay within
        /// [min, max] and reach both ends, ends can be left out, offsets are clamped to the path, and
        /// with no placement mode nothing is placed.
        /// </summary>
        [Fact]
        public void Spacing_rules_along_a_path()
        {
            var site = new Site();
            var service = new ElementOnPathServices(new RevitContext(site.CommandData));
            var path = new[] { Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0)) };
            List<double> Xs(ElementOnPathOptions o) => service.GetLocations(o, path, true)?.Select(x => Math.Round(x.Origin.X, 6)).ToList();

            Assert.Equal(new[] { 0.0, 3, 6, 9, 10 }, Xs(new ElementOnPathOptions { IsPlaceDetailItem = true, IsByNumberOfLocations = false, IsFixedDistance = true, MinDistance = 3 }));
            for (int i = 0; i < 20; i++)
            {
                var xs = Xs(new ElementOnPathOptions { IsPlaceDetailItem = true, IsByNumberOfLocations = false, IsByDistance = true, MinDistance = 3, MaxDistance = 4 });
                Assert.Equal((0.0, 10.0), (xs.First(), xs.Last()));
                Assert.All(xs.Zip(xs.Skip(1), (a, b) => b - a), gap => Assert.InRange(gap, 3 - 1e-6, 4 + 1e-6));
            }
            Assert.Equal(new[] { 5.0 }, Xs(new ElementOnPathOptions { IsPlaceDetailItem = true, IsPlaceAtStart = false, IsPlaceAtEnd = false }));
            Assert.Equal(new[] { 10.0 }, Xs(new ElementOnPathOptions { IsPlaceDetailItem = true, OffsetFromStart = 20 }));
            Assert.Empty(Xs(new ElementOnPathOptions { IsTopObjects = false }));
        }

        /// <summary>
        /// Two groups placed on two paths: an instance finds the instances of its own group only; an
        /// instance without the group data finds nothing.
        /// </summary>
        [Fact]
        public void A_group_is_found_by_its_shared_id()
        {
            var site = new Site(3);
            ModelCurve a, b;
            using (var t = new Transaction(site.Doc, "t")) { t.Start(); a = site.AddLine(0, 0, 10, 0); b = site.AddLine(0, 20, 10, 20); t.Commit(); }
            var groupA = Place(site, a, OnLevel(site, 3));
            Place(site, b, OnLevel(site, 2));
            FamilyInstance loose;
            using (var t = new Transaction(site.Doc, "t")) { t.Start(); loose = site.Doc.Create.NewFamilyInstance(XYZ.Zero, site.Oak, Autodesk.Revit.DB.Structure.StructuralType.NonStructural); t.Commit(); }

            var service = new ElementOnPathServices(new RevitContext(site.CommandData));
            Assert.Equal(groupA.Select(x => x.Id).OrderBy(x => x.Value), service.GetFamilyInstancesWithSameSessionGUID(groupA[1]).Select(x => x.Id).OrderBy(x => x.Value));
            Assert.Null(service.GetFamilyInstancesWithSameSessionGUID(loose));
        }
    }
}
