/*
 * Tests shadow analysis on a scene of two slabs lit by a 3D view's sun. Scene builds the slabs,
 * the 3D view, a plan view, a filled-region type and the options that point to them by name and
 * UniqueId. The test runs the shadow finder on the base slab with that view's sun direction. It
 * then calls the service's two private creation steps by reflection inside one transaction.
 * Finally it checks the resulting filled region and DirectShape against the 2 × 2 ft footprint of
 * the box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.IFC;
using Autodesk.Revit.UI;
using Landscape.Common.Models;
using Landscape.ShadowAnalysis.Models;
using Landscape.ShadowAnalysis.Services;
using Landscape.Tests.SharedCode;
using Xunit;
using ZENBERA.Revit.ShadowFinder;

namespace Landscape.Tests.LandXMLShadow
{
    // The external-event queue is process-wide: its users don't run side by side.
    [Collection("ExternalEvent")]
    public class ShadowAnalysisTests
    {
        /// <summary>
        /// Each slab gets its own floor type, named after its thickness, so the two slabs can have
        /// different depths.
        /// </summary>
        private static Floor Slab(Document doc, double x0, double y0, double x1, double y1, double elevation, double thickness)
            => Floor.Create(doc, new List<CurveLoop> { CurveLoop.Create(Shapes.Rectangle(x0, y0, x1, y1)) }, doc.AddElement(new FloorType("F" + thickness, thickness)).Id, Level.Create(doc, elevation).Id);

        /// <summary>
        /// A 10 × 10 ft base slab topped at 0, lit from straight above, with a 2 × 2 × 2 ft box above it.
        /// </summary>
        private static (Document doc, Floor floor, ShadowAnalysisOptions options, ShadowAnalysisService service) Scene()
        {
            var app = new Application();
            var doc = app.NewDocument();
            // The converter is built from this UIApplication, so the active UI document is set to
            // the test document first.
            var uiapp = new UIApplication(app) { ActiveUIDocument = new UIDocument(doc) };
            using var t = new Transaction(doc, "t");
            t.Start();
            var floor = Slab(doc, 0, 0, 10, 10, 0, 1);
            // The box spans 4..6 in both plan directions, so its footprint is 4 ft², which is 4%
            // of the 100 ft² base slab.
            Slab(doc, 4, 4, 6, 6, 4, 2);
            var view3D = doc.AddElement(new View3D { Name = "3D" });
            view3D.SunAndShadowSettings.SunAndShadowType = SunAndShadowType.Lighting;
            // An altitude of π/2 points the sun straight down, so the shadow has exactly the
            // footprint of the box.
            view3D.SunAndShadowSettings.Altitude = Math.PI / 2;
            var plan = doc.AddElement(new ViewPlan { Name = "Site" });
            var type = doc.AddElement(new FilledRegionType("Shadow"));
            t.Commit();
            var options = new ShadowAnalysisOptions
            {
                View3D = new NameAndId<string>(view3D.Name, view3D.UniqueId),
                PlanView = new NameAndId<string>($"{plan.ViewType} - {plan.Name}", plan.UniqueId),
                FilledRegionType = new NameAndId<string>(type.Name, type.UniqueId),
                IsCreateFilledRegion = true,
            };
            return (doc, floor, options, new ShadowAnalysisService(new UnitConverter(uiapp)));
        }

        /// <summary>
        /// What ExecuteAsync does between its progress window's lines (the window needs WPF): the
        /// finder on the chosen 3D view's sun, then the filled regions in the service's transaction.
        /// </summary>
        [Fact]
        public void A_box_above_a_slab_casts_a_filled_region_and_a_3D_shadow_of_its_footprint()
        {
            var (doc, floor, options, service) = Scene();
            var view3D = (View3D)doc.GetElement(options.View3D.Id);
            var finder = new ShadowFinderUsingClipper(ShadowFinderUsingClipper.GetSunDirection(view3D).Normalize());
            // Only the base slab, with no transform, is passed in as the surface to receive
            // shadow.
            var result = finder.FindShadowAsync(new List<(Element, Transform)> { (floor, null) }, view3D).GetAwaiter().GetResult();
            using (var t = new Transaction(doc, "t"))
            {
                t.Start();
                // Both private steps run inside one open transaction, and the filled-region step
                // must return 0 here.
                Assert.Equal(0, typeof(ShadowAnalysisService).GetMethod("CreateShadowFilledRegion", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new object[] { doc, result, options }));
                typeof(ShadowAnalysisService).GetMethod("CreateShadow3D", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new object[] { doc, result });
                t.Commit();
            }

            var region = new FilteredElementCollector(doc).OfClass(typeof(FilledRegion)).Cast<FilledRegion>().Single();
            // The region's boundary area equals the 2 × 2 ft footprint.
            Assert.Equal(4, ExporterIFCUtils.ComputeAreaOfCurveLoops(region.GetBoundaries()), 6);
            Assert.StartsWith("Horizontal Shadow Coverage: 4.0%", region.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).AsString());
            var shadow = new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).Cast<DirectShape>().Single();
            // Dividing the solids' volume by 0.003 gives their plan area. The result is 4 ft²,
            // matching the region.
            Assert.Equal(4, shadow.get_Geometry(new Options()).OfType<Solid>().Sum(x => x.Volume) / 0.003, 6);
            Assert.StartsWith("Shadow Coverage: 4.0%", shadow.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).AsString());
        }
    }
}
