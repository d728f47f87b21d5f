using System;
using System.Linq;
using Autodesk.Revit.DB;
using Landscape.TagArranger.Models;
using Landscape.TagArranger.Services;
using Xunit;

namespace Landscape.Tests.Tags
{
    // The external-event queue is process-wide: its users don't run side by side.
    [Collection("ExternalEvent")]
    public class TagArrangerTests
    {
        private readonly TagSite site = new TagSite();

        private IndependentTag[] Column() => new[] { 0.0, 5, 9 }.Select(y => site.Tag(0, y, new XYZ(10, y, 0))).ToArray();

        private static XYZ Elbow(IndependentTag tag) => tag.GetLeaderElbow(tag.GetTaggedReferences()[0]);

        private static void AssertAt(XYZ expected, XYZ actual) => Assert.True(expected.IsAlmostEqualTo(actual, 1e-6), $"{actual} is not {expected}");

        /// <summary>
        /// Relocating stacks the tags upwards from the picked point one spacing apart, centred on it,
        /// each elbow the elbow length beyond the tag's edge that faces its leader end.
        /// </summary>
        [Fact]
        public void Relocating_stacks_the_tags_at_the_point()
        {
            var tags = Column();

            new TagArrangerService(tags).SetGroupLocation(new XYZ(0, 20, 0), new ArrangerSettings { VerticalDistance = 1, ElbowLength = 2, HorizontalAlignment = HorizontalAlignmentType.Center });

            for (var i = 0; i < 3; i++)
            {
                AssertAt(new XYZ(0, 20 + i, 0), tags[i].TagHeadPosition);
                AssertAt(new XYZ(3, 20 + i, 0), Elbow(tags[i]));
            }
        }

        /// <summary>
        /// The lowest tag stays and the others follow it one distance apart, their elbows with them;
        /// no tags are refused.
        /// </summary>
        [Fact]
        public void Vertical_distance_spaces_the_tags_from_the_lowest()
        {
            var tags = Column();

            new TagArrangerService(tags).SetVerticalDistance(2);

            Assert.Equal(new[] { 0.0, 2, 4 }, tags.Select(x => Math.Round(x.TagHeadPosition.Y, 9)));
            Assert.Equal(new[] { 0.0, 2, 4 }, tags.Select(x => Math.Round(Elbow(x).Y, 9)));
            Assert.Throws<ArgumentNullException>(() => new TagArrangerService(Array.Empty<IndependentTag>()));
        }

        /// <summary>
        /// Per row and column, the tags share one elbow X past the farthest right edge.
        /// </summary>
        [Fact]
        public void Elbow_length_per_group_aligns_the_elbows_of_a_column()
        {
            var tags = new[] { site.Tag(0, 0, new XYZ(10, 0, 0)), site.Tag(0.5, 1, new XYZ(10, 1, 0)) };

            new TagArrangerService(tags).SetElbowLength(1, true);

            AssertAt(new XYZ(2.5, 0, 0), Elbow(tags[0]));
            AssertAt(new XYZ(2.5, 1, 0), Elbow(tags[1]));
        }

        /// <summary>
        /// A right elbow angle puts the elbow above the leader end. A horizontal angle, or a horizontal
        /// leader, leaves a tag of two leaders alone; a one-leader tag moves to its end's height.
        /// </summary>
        [Fact]
        public void Elbow_angle_and_horizontal_leader()
        {
            var single = site.Tag(0, 0, new XYZ(10, 5, 0));
            var pair = site.Tag(0, 20, new XYZ(10, 25, 0), new XYZ(10, 30, 0));
            var service = new TagArrangerService([single, pair]);

            service.SetElbowAngle(Math.PI / 2);
            AssertAt(new XYZ(10, 0, 0), Elbow(single));
            var pairElbows = pair.GetTaggedReferences().Select(pair.GetLeaderElbow).ToList();
            service.SetHorizontalLeader();
            service.SetElbowAngle(Math.PI);

            AssertAt(new XYZ(0, 5, 0), single.TagHeadPosition);
            AssertAt(new XYZ(0, 20, 0), pair.TagHeadPosition);
            Assert.Equal(pairElbows, pair.GetTaggedReferences().Select(pair.GetLeaderElbow));
        }
    }
}
