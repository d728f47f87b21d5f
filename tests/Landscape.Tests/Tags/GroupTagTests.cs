using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ExtensibleStorageExtension.SimpleXData;
using Landscape.Common.Models;
using Landscape.GroupTag.Models;
using Landscape.GroupTag.Services;
using Xunit;

namespace Landscape.Tests.Tags
{
    public class GroupTagTests
    {
        private readonly TagSite site = new TagSite();
        private readonly FamilyInstance[] plants;
        private readonly GroupTagOptions options;

        public GroupTagTests()
        {
            plants = new[] { site.Plant(0, 0), site.Plant(10, 0), site.Plant(20, 0) };
            options = new GroupTagOptions
            {
                TagType = new NameAndId<string>("Tag-Tag", site.TagType.UniqueId),
                Linestyle = new NameAndId<long>("Thin", site.Thin.Id.Value),
                ConnectSide = ConnectSide.Left,
            };
        }

        private IndependentTag Create()
        {
            new GroupTaggingService(site.UIApp).CreateTag(new SelectionInfo
            {
                StartFamilyInstance = plants[0],
                SelectedItems = [(XYZ.Zero, plants.Skip(1).ToList())],
                TagLocation = new XYZ(25, 5, 0),
            }, options);
            return new FilteredElementCollector(site.Doc).OfType<IndependentTag>().Single();
        }

        private List<DetailCurve> Arcs(IndependentTag tag)
            => new FilteredElementCollector(site.Doc).OfType<DetailCurve>().Where(x => x.GetXData<DetailCurveXData>()?.Id == tag.UniqueId).ToList();

        private static void AssertAt(XYZ expected, XYZ actual) => Assert.True(expected.IsAlmostEqualTo(actual, 1e-6), $"{actual} is not {expected}");

        /// <summary>
        /// One tag on the three plantings, beside the picked point, its leaders ending at the last
        /// planting and bending at the pick; two arcs bulging left; the path without its middle point.
        /// </summary>
        [Fact]
        public void Creating_tags_the_path_plantings_and_joins_them_with_arcs()
        {
            var tag = Create();

            var references = tag.GetTaggedReferences();
            Assert.Equal(plants.Select(x => x.Id), references.Select(x => x.ElementId));
            Assert.All(references, r => AssertAt(new XYZ(20, 0, 0), tag.GetLeaderEnd(r)));
            Assert.All(references, r => AssertAt(new XYZ(25, 5, 0), tag.GetLeaderElbow(r)));
            var box = tag.get_BoundingBox(site.View);
            AssertAt(new XYZ(27, 5, 0), (box.Min + box.Max) / 2);
            var arcs = Arcs(tag);
            Assert.Equal(2, arcs.Count);
            AssertAt(new XYZ(5, 1, 0), arcs[0].GeometryCurve.Evaluate(0.5, true));
            AssertAt(new XYZ(15, 1, 0), arcs[1].GeometryCurve.Evaluate(0.5, true));
            Assert.Equal(new[] { new[] { 0.0, 0 }, new[] { 20.0, 0 } }, tag.GetXData<TagXData>().Path);
        }

        /// <summary>
        /// Alternate sides start on the left; a fixed angle of 30° over a chord of 10 bulges 10 - √75.
        /// A missing tag type is refused.
        /// </summary>
        [Fact]
        public void Arcs_alternate_and_follow_a_fixed_angle()
        {
            options.ConnectSide = ConnectSide.Alternate;
            options.IsStyleFixAngle = true;
            var bulge = 10 - Math.Sqrt(75);

            var arcs = Arcs(Create());
            AssertAt(new XYZ(5, bulge, 0), arcs[0].GeometryCurve.Evaluate(0.5, true));
            AssertAt(new XYZ(15, -bulge, 0), arcs[1].GeometryCurve.Evaluate(0.5, true));
            options.TagType = null;
            Assert.Throws<ArgumentNullException>(() => Create());
        }

        /// <summary>
        /// After a planting moved, the update redraws the arcs to it, ends the leaders at the chain end
        /// nearer the tag and keeps the stored path.
        /// </summary>
        [Fact]
        public void Updating_redraws_the_arcs_and_leaders_to_moved_plantings()
        {
            var tag = Create();
            var oldArcs = Arcs(tag);
            ElementTransformUtils.MoveElement(site.Doc, plants[2].Id, new XYZ(0, 4, 0));

            new GroupTaggingService(site.UIApp).UpdateTags([tag], options, null);

            Assert.All(oldArcs, x => Assert.False(x.IsValidObject));
            var arcs = Arcs(tag);
            Assert.Equal(2, arcs.Count);
            AssertAt(new XYZ(10, 0, 0), arcs[1].GeometryCurve.GetEndPoint(0));
            AssertAt(new XYZ(20, 4, 0), arcs[1].GeometryCurve.GetEndPoint(1));
            Assert.All(tag.GetTaggedReferences(), r => AssertAt(new XYZ(20, 4, 0), tag.GetLeaderEnd(r)));
            Assert.Equal(new[] { new[] { 0.0, 0 }, new[] { 20.0, 0 } }, tag.GetXData<TagXData>().Path);
        }

        /// <summary>
        /// A tag without stored data takes the options given, a new tag type changes its type, and a
        /// redrawn path reversed orders the arcs from its start.
        /// </summary>
        [Fact]
        public void Updating_along_a_redrawn_path_applies_the_given_options()
        {
            var tag = Create();
            tag.DeleteXData<TagXData>();
            options.TagType = new NameAndId<string>("Tag2-Tag2", site.OtherTagType.UniqueId);

            new GroupTaggingService(site.UIApp).UpdateTags([tag], options, [new XYZ(20, 0, 0), XYZ.Zero]);

            Assert.Equal(site.OtherTagType.Id, tag.GetTypeId());
            Assert.Equal(site.OtherTagType.UniqueId, tag.GetXData<TagXData>().Options.TagType.Id);
            AssertAt(new XYZ(20, 0, 0), Arcs(tag)[0].GeometryCurve.GetEndPoint(0));
        }
    }
}
