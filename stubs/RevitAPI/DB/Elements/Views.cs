// Stand-in for the host's API (Autodesk Revit 2025): views, their graphic overrides, sun settings, view ranges and schedules.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewType
    {
        FloorPlan = 1,
        CeilingPlan = 2,
        Elevation = 3,
        DraftingView = 10,
        EngineeringPlan = 115,
        AreaPlan = 116,
        Section = 117,
        Detail = 118,
    }

    public enum ViewDetailLevel
    {
        Medium = 2,
        Fine = 3,
    }

    /// <summary>
    /// A view's data, with the graphic overrides set on its elements.
    /// </summary>
    public partial class View : Element
    {
        /// <summary>
        /// A view of the given type looking down (-Z) with +Y up; add it with Document.AddElement.
        /// </summary>
        internal View(ViewType viewType) { ViewType = viewType; }

        internal ElementId SketchPlaneId = ElementId.InvalidElementId;
        private ViewDetailLevel detailLevel = ViewDetailLevel.Medium;
        private SunAndShadowSettings sunAndShadowSettings;
        // Replaced, not changed, by each set, so a transaction's snapshot keeps the overrides it saw.
        private Dictionary<ElementId, OverrideGraphicSettings> elementOverrides = new Dictionary<ElementId, OverrideGraphicSettings>();

        public ViewType ViewType { get; internal set; }

        public bool IsTemplate { get; internal set; }

        public bool CanBePrinted { get; internal set; } = true;

        public XYZ Origin { get; internal set; } = XYZ.Zero;

        /// <summary>
        /// Points from the screen towards the viewer.
        /// </summary>
        public XYZ ViewDirection { get; internal set; } = XYZ.BasisZ;

        public XYZ UpDirection { get; internal set; } = XYZ.BasisY;

        public int Scale { get; } = 100;

        public ViewDetailLevel DetailLevel
        {
            get => detailLevel;
            set
            {
                Document?.EnsureModifiable();
                detailLevel = value;
            }
        }

        public SketchPlane SketchPlane
        {
            get => Document?.GetElement(SketchPlaneId) as SketchPlane;
            set
            {
                Document?.EnsureModifiable();
                SketchPlaneId = value?.Id ?? ElementId.InvalidElementId;
            }
        }

        public SunAndShadowSettings SunAndShadowSettings => sunAndShadowSettings ?? (sunAndShadowSettings = new SunAndShadowSettings());

        public OverrideGraphicSettings GetElementOverrides(ElementId elementId)
            => elementOverrides.TryGetValue(elementId, out var settings) ? new OverrideGraphicSettings(settings) : new OverrideGraphicSettings();

        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings)
        {
            Document?.EnsureModifiable();
            elementOverrides = new Dictionary<ElementId, OverrideGraphicSettings>(elementOverrides) { [elementId] = new OverrideGraphicSettings(overrideGraphicSettings) };
        }
    }

    public partial class View3D : View
    {
        // Revit's ViewType.ThreeD (4), which the stand-in does not name.
        internal View3D() : base((ViewType)4) { }

        /// <summary>
        /// An isometric view from the south-east, above.
        /// </summary>
        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            if (!(document.GetElement(viewFamilyTypeId) is ViewFamilyType type) || type.ViewFamily != ViewFamily.ThreeDimensional)
                throw new Exceptions.ArgumentException("viewFamilyTypeId is not a 3D view family type.");
            var view = new View3D
            {
                TypeId = viewFamilyTypeId,
                Name = "{3D}",
                ViewDirection = new XYZ(1, -1, 1).Normalize(),
                UpDirection = new XYZ(-1, 1, 2).Normalize(),
            };
            return document.AddElement(view);
        }
    }

    public enum PlanViewPlane
    {
        CutPlane = 1,
    }

    /// <summary>
    /// Offsets from the view's level: Revit's default, the cut plane at 4 ft (the only plane named here).
    /// </summary>
    public partial class PlanViewRange : APIObject
    {
        internal PlanViewRange() { }

        public double GetOffset(PlanViewPlane planViewPlane) => 4.0;
    }

    public partial class ViewPlan : View
    {
        internal ViewPlan(ViewType viewType = ViewType.FloorPlan) : base(viewType) { }

        public PlanViewRange GetViewRange() => new PlanViewRange();
    }

    public partial class ViewSection : View
    {
        internal ViewSection(ViewType viewType = ViewType.Section) : base(viewType) { }
    }

    public enum ScheduleFieldType
    {
        Instance = 0,
    }

    public partial class SchedulableField : APIObject
    {
        internal SchedulableField(ScheduleFieldType fieldType, ElementId parameterId)
        {
            FieldType = fieldType;
            ParameterId = parameterId;
        }

        public ScheduleFieldType FieldType { get; }

        public ElementId ParameterId { get; }
    }

    public partial class ScheduleDefinition : APIObject
    {
        internal ScheduleDefinition(ElementId categoryId) { CategoryId = categoryId; }

        internal ElementId CategoryId;

        internal Document Document;

        /// <summary>
        /// One instance field per parameter of the category's instances.
        /// </summary>
        public IList<SchedulableField> GetSchedulableFields()
            => Document.Elements
                .Where(e => !(e is ElementType) && e.Category != null && e.Category.Id == CategoryId)
                .SelectMany(e => e.Parameters.Cast<Parameter>().Select(p => p.Id))
                .Where(id => id != ElementId.InvalidElementId)
                .Distinct()
                .Select(id => new SchedulableField(ScheduleFieldType.Instance, id))
                .ToList();
    }

    public partial class ViewSchedule : View
    {
        // Revit's ViewType.Schedule (5), which the stand-in does not name.
        internal ViewSchedule(ElementId categoryId) : base((ViewType)5) { Definition = new ScheduleDefinition(categoryId); }

        public ScheduleDefinition Definition { get; }

        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId)
        {
            var schedule = document.AddElement(new ViewSchedule(categoryId));
            schedule.Definition.Document = document;
            return schedule;
        }
    }

    /// <summary>
    /// The settings of an element's override.
    /// </summary>
    public partial class OverrideGraphicSettings : APIObject
    {
        private Color projectionLineColor;
        private int surfaceTransparency;

        public OverrideGraphicSettings() { }

        public OverrideGraphicSettings(OverrideGraphicSettings other)
        {
            projectionLineColor = other.projectionLineColor;
            surfaceTransparency = other.surfaceTransparency;
        }

        public OverrideGraphicSettings SetProjectionLineColor(Color color)
        {
            projectionLineColor = color;
            return this;
        }

        public OverrideGraphicSettings SetSurfaceTransparency(int transparency)
        {
            if (transparency < 0 || transparency > 100) throw new Exceptions.ArgumentException("The transparency must be between 0 and 100.");
            surfaceTransparency = transparency;
            return this;
        }
    }

    public enum SunAndShadowType
    {
        StillImage = 0,
        OneDayStudy = 1,
        MultiDayStudy = 2,
        Lighting = 3,
    }

    /// <summary>
    /// Stored sun values (angles in radians); no study has frames here, so each frame has the still values.
    /// </summary>
    public partial class SunAndShadowSettings : Element
    {
        internal SunAndShadowSettings() { }

        public SunAndShadowType SunAndShadowType { get; set; } = SunAndShadowType.StillImage;

        public double Altitude { get; set; } = Math.PI / 4;

        public double Azimuth { get; set; } = Math.PI * 5 / 4;

        public double ActiveFrame { get; set; } = 1;

        public DateTime ActiveFrameTime { get; internal set; } = new DateTime(2025, 6, 21, 12, 0, 0, DateTimeKind.Utc);

        public string ProjectLocationName { get; internal set; } = "Project Location";

        public double GetFrameAltitude(double frame) => Altitude;

        public double GetFrameAzimuth(double frame) => Azimuth;
    }
}
