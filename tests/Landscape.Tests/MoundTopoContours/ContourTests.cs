/*
 * Exercises the contour tools against an in-memory Revit document. The tools covered are setting
 * elevations on chains of model curves, placing and clearing elevation labels, and the updater
 * that turns an edited label back into a new contour elevation. The constructor gives each test
 * its own document, with a plan view as the active view and a default text note type. The label
 * services read that text type through DefaultTextType. Every change to the document runs inside
 * Change, which starts and commits one transaction around it, and the assertions read the results
 * afterwards.
 */
using System;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ExtensibleStorageExtension.SimpleXData;
using Landscape.Common;
using Landscape.Contours;
using Landscape.Contours.IUpdaters;
using Landscape.Contours.Services;
using Xunit;

namespace Landscape.Tests.MoundTopoContours
{
    public class ContourTests
    {
        private readonly Document doc;
        private readonly UIApplication uiapp;
        private readonly ContourLabelService labelService;

        /// <summary>
        /// A document whose active view is a plan, with a default text type.
        /// </summary>
        public ContourTests()
        {
            var application = new Application();
            doc = application.NewDocument();
            Change(() =>
            {
                doc.ActiveView = doc.AddElement(new ViewPlan());
                doc.DefaultTypeIds[ElementTypeGroup.TextNoteType] = doc.AddElement(new TextNoteType("Text")).Id;
            });
            // The UIApplication exposes the document as the active UI document; UnitConverter and
            // ContourLabelUpdater both read from this object.
            uiapp = new UIApplication(application) { ActiveUIDocument = new UIDocument(doc), ActiveAddInId = new AddInId(Guid.NewGuid()) };
            labelService = new ContourLabelService(new UnitConverter(uiapp));
        }

        /// <summary>
        /// Runs the action inside one transaction named "t"; Commit is skipped if the action
        /// throws.
        /// </summary>
        private void Change(Action action)
        {
            using var t = new Transaction(doc, "t");
            t.Start();
            action();
            t.Commit();
        }

        /// <summary>
        /// Places the curve on a sketch plane through its start point with an upward normal, so a
        /// plan curve at z=0 lies on a horizontal plane at z=0.
        /// </summary>
        private ModelCurve Curve(Curve curve) => doc.Create.NewModelCurve(curve, SketchPlane.Create(doc, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, curve.GetEndPoint(0))));

        private ModelCurve Line(double x0, double y0, double x1, double y1) => Curve(Autodesk.Revit.DB.Line.CreateBound(new XYZ(x0, y0, 0), new XYZ(x1, y1, 0)));

        /// <summary>
        /// Reads the elevation from the start point only; the tests expect a contour to be lifted
        /// as a whole, so one end stands for the curve.
        /// </summary>
        private static double Z(ModelCurve curve) => curve.GeometryCurve.GetEndPoint(0).Z;

        /// <summary>
        /// UniqueId of the default text note type set in the constructor; the option objects take
        /// the text type by this id.
        /// </summary>
        private string DefaultTextType => doc.GetElement(doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType)).UniqueId;

        /// <summary>
        /// Every text note in the document, labels and plain notes alike, in the document's element
        /// order, which the clearing test compares as a sequence.
        /// </summary>
        private TextNote[] Labels() => doc.Elements.OfType<TextNote>().ToArray();

        [Fact]
        public void Setting_a_contour_lifts_its_whole_chain_and_labels_the_picked_curve()
        {
            ModelCurve[] chain = null;
            ModelCurve stray = null;
            Change(() =>
            {
                // The three lines join end to end into one chain, and the stray line from x=20 to
                // 25 touches none of them.
                chain = new[] { Line(0, 0, 5, 0), Line(5, 0, 5, 5), Line(5, 5, 0, 5) };
                stray = Line(20, 0, 25, 0);
                var options = new SetContourElevationOptions { ContourElevationOption = { Elevation = 5 }, IsAddContourLabel = true, TextTypeUniqueId = DefaultTextType };
                // Only chain[1] is picked, at a point 0.2 off its side; the whole chain is
                // expected to move and share one ContourId, while the label attaches to the picked
                // curve alone.
                new SetContourElevationService(new ContourService(), labelService).CreateSingle(options, chain[1], new XYZ(5.2, 2, 0));
            });

            Assert.All(chain, c => Assert.Equal(5, Z(c), 9));
            Assert.Single(chain.Select(c => c.GetXData<ContourXData>().ContourId).Distinct());
            Assert.Equal(0, Z(stray));
            // The unconnected line keeps z=0 and gets no ContourXData at all.
            Assert.Null(stray.GetXData<ContourXData>());
            var label = Assert.Single(Labels());
            // Elevation 5 is expected to be written as "5", with no decimals.
            Assert.Equal("5", label.Text);
            Assert.Equal(chain[1].UniqueId, label.GetXData<ContourLabelXData>().AttachedCurveUniqueId);
        }

        [Fact]
        public void Contours_crossed_by_a_polyline_step_up_by_the_interval_in_crossing_order()
        {
            ModelCurve[] contours = null;
            var service = new SetContourElevationService(new ContourService(), labelService);
            // Elevation is given to the first contour crossed, and ElevationInterval is added for
            // each one after it.
            var options = new SetContourElevationOptions { ContourElevationOption = { Elevation = 5, ElevationInterval = 1 }, TextTypeUniqueId = DefaultTextType };
            Change(() =>
            {
                // Created out of crossing order, at y=3, then 1, then 2.
                contours = new[] { Line(0, 3, 10, 3), Line(0, 1, 10, 1), Line(0, 2, 10, 2) };
                // The polyline runs from (5,0) to (5,4), so it crosses y=1, then y=2, then y=3,
                // which gives them 5, 6 and 7.
                service.SetMultiple(options, new[] { new XYZ(5, 0, 0), new XYZ(5, 4, 0) }.ToList(), doc);
            });

            // Read back in creation order (y=3, 1, 2), the elevations are 7, 5 and 6.
            Assert.Equal(new[] { 7.0, 5, 6 }, contours.Select(Z));
            // A single point spans no segment, and SetMultiple is expected to throw
            // ArgumentException before touching the document.
            Assert.Throws<ArgumentException>(() => service.SetMultiple(options, new[] { XYZ.Zero }.ToList(), doc));
        }

        [Fact]
        public void Labels_go_where_a_line_crosses_a_contour_and_show_its_elevation_from_its_base()
        {
            // Shared elevation = internal Z + 50.
            doc.ActiveProjectLocation.SharedToInternal = Transform.CreateTranslation(new XYZ(0, 0, -50));
            var contourId = Guid.NewGuid();
            ModelCurve arc = null, plain = null;
            var create = new CreateContourLabelService(labelService);
            var settings = new CreateContourLabelSettings { TextTypeUniqueId = DefaultTextType };
            Change(() =>
            {
                // Arc from (0,0) to (10,0) through (5,5): its centre is (5,0) and its radius 5,
                // the half circle above the x axis.
                arc = Curve(Arc.Create(new XYZ(0, 0, 0), new XYZ(10, 0, 0), new XYZ(5, 5, 0)));
                plain = Line(0, 2.5, 10, 2.5);
                // An elevation of 100 measured from the shared base becomes internal Z 50 through
                // the −50 translation.
                new ContourService().ChangeModelCurveElevation(new[] { arc }, new SingleContourElevationOption { Elevation = 100, ElevationBase = BasePointTypeEnum.Shared }, contourId);
                // The line at y=2 meets the arc at x = 5 ± √21, about 0.42 and 9.58, which
                // accounts for the two labels asserted below.
                create.CreateContourLabel(doc, new XYZ(0, 2, 0), new XYZ(10, 2, 0), settings);
                // Both labels are expected at y=2 and attached to the arc, so this pick on the
                // plain line, which carries no contour data, must not add a label of its own.
                create.CreateContourLabel(doc, new Reference(plain, null, new XYZ(5, 2.5, 0)), settings);
            });

            Assert.Equal(50, Z(arc), 9);
            var labels = Labels();
            Assert.Equal(2, labels.Length);
            Assert.All(labels, label =>
            {
                // The text shows the shared elevation, not the internal Z of 50.
                Assert.Equal("100", label.Text);
                Assert.Equal(2, label.Coord.Y, 6);
                var data = label.GetXData<ContourLabelXData>();
                Assert.Equal((contourId, arc.UniqueId), (data.ContourId, data.AttachedCurveUniqueId));
                // Along the arc: square to its radius.
                Assert.Equal(0, new XYZ(Math.Cos(label.Rotation), Math.Sin(label.Rotation), 0).DotProduct((label.Coord - new XYZ(5, 0, 50)).Normalize()), 6);
            });
        }

        [Fact]
        public void Editing_a_label_moves_its_contour_and_rewrites_its_other_labels()
        {
            // The updater is driven directly with UpdaterData rather than through registration
            // with the application.
            var updater = new ContourLabelUpdater(uiapp, new UnitConverter(uiapp), labelService, new ContourService());
            ModelCurve[] curves = null;
            TextNote label1 = null, label2 = null;
            Change(() =>
            {
                curves = new[] { Line(0, 0, 5, 0), Line(5, 0, 10, 0) };
                var option = new SingleContourElevationOption { Elevation = 10 };
                var contourId = Guid.NewGuid();
                // Both curves are lifted to 10 and tagged with one contourId, so they form a
                // single contour with one label on each curve.
                new ContourService().ChangeModelCurveElevation(curves, option, contourId);
                label1 = labelService.CreateElevationLabel(option, curves[0], new XYZ(2, 0, 0), contourId, null);
                label2 = labelService.CreateElevationLabel(option, curves[1], new XYZ(7, 0, 0), contourId, null);
            });
            void Edit(TextNote label, string text) => Change(() =>
            {
                label.Text = text;
                updater.Execute(new UpdaterData(doc, new[] { label.Id }));
            });

            // Typing 12 into label1 lifts both curves of its contour and rewrites label2, and both
            // labels' stored Elevation becomes 12.
            Edit(label1, "12");
            Assert.All(curves, c => Assert.Equal(12, Z(c), 9));
            Assert.Equal("12", label2.Text);
            Assert.All(new[] { label1, label2 }, l => Assert.Equal(12, l.GetXData<ContourLabelXData>().Elevation));
            // Both labels the updater rewrote are in IgnoreElementIds, and IsUpdating stays true
            // until the next Idling event clears them.
            Assert.Equal(new[] { label1.Id.Value, label2.Id.Value }.OrderBy(x => x), updater.IgnoreElementIds.OrderBy(x => x));
            Assert.True(updater.IsUpdating);
            uiapp.RaiseIdling();
            Assert.False(updater.IsUpdating);
            Assert.Empty(updater.IgnoreElementIds);

            // An edit to 12.004 is expected to leave the curves at 12 to nine decimals.
            Edit(label2, "12.004");
            uiapp.RaiseIdling();
            Assert.All(curves, c => Assert.Equal(12, Z(c), 9));
            // Text that is not a number is expected to be put back to the last elevation, "12".
            Edit(label1, "abc");
            Assert.Equal("12", label1.Text);
        }

        /// <summary>
        /// Closing the window (its view model disposed) ends the pick loop as Apply does.
        /// </summary>
        [Fact]
        public void Closing_the_set_elevation_window_ends_the_pick_loop()
        {
            var vm = new Landscape.Contours.UI.SetContourElevationViewModel(new Shared_Revit.RevitContext(new ExternalCommandData(uiapp)));
            // The Escape goes to the host's window through user32, which only Windows has.
            try { vm.Dispose(); } catch (TypeLoadException) { }
            // IsClosing must already be set when Dispose sends the Escape; otherwise a run off
            // Windows would throw first and leave it false.
            Assert.True(vm.IsClosing);
        }

        [Fact]
        public void Clearing_by_contours_or_by_labels_deletes_only_those_contour_labels()
        {
            ModelCurve a = null, b = null;
            TextNote[] aLabels = null, bLabels = null;
            TextNote plain = null;
            Change(() =>
            {
                a = Line(0, 0, 10, 0);
                b = Line(0, 5, 10, 5);
                // Two labels per curve, at x=2 and x=8, each tagged with that curve's contour id.
                TextNote[] Label(ModelCurve curve, Guid id) => new[] { 2.0, 8 }.Select(x => labelService.CreateElevationLabel(new SingleContourElevationOption(), curve, new XYZ(x, 0, 0), id, null)).ToArray();
                var (aId, bId) = (Guid.NewGuid(), Guid.NewGuid());
                new ContourService().ChangeModelCurveElevation(new[] { a }, new SingleContourElevationOption(), aId);
                new ContourService().ChangeModelCurveElevation(new[] { b }, new SingleContourElevationOption(), bId);
                (aLabels, bLabels) = (Label(a, aId), Label(b, bId));
                // A text note with no label data, which neither clear call may remove.
                plain = TextNote.Create(doc, doc.ActiveView.Id, XYZ.Zero, "note", new TextNoteOptions(doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType)));
            });
            var service = new ClearContourLabelService();

            // Clearing by the curve a removes both of a's labels and leaves b's labels and the
            // plain note.
            Change(() => service.ClearContourLabel(new[] { a }));
            Assert.Equal(bLabels.Append(plain), Labels());

            // Clearing by elements removes only the contour label among them; the plain note
            // passed in stays.
            Change(() => service.ClearContourLabel(new[] { bLabels[0], plain }));
            Assert.Equal(new[] { bLabels[1], plain }, Labels());
        }
    }
}
