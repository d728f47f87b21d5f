/*
 * Reacts to edits of contour label text notes by moving the matching contour to the typed
 * elevation. Execute picks out modified labels and derives at most one new elevation per contour
 * id. It passes that contour's model curves to ContourService for re-elevation, then rewrites
 * every label of the contour to the new value. Labels it writes are recorded in IgnoreElementIds,
 * and IsUpdating blocks re-entry; a one-shot Idling handler resets both.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;
using ExtensibleStorageExtension.SimpleXData;
using Landscape.Common;
using Landscape.Contours.Services;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using UIApplication = Autodesk.Revit.UI.UIApplication;

namespace Landscape.Contours.IUpdaters
{
    class ContourLabelUpdater : UpdaterBase
    {
        const string updaterName = "Contour label updater";
        const string updaterInfo = "Update contour elevation when its coresponding contour label text changed";

        private readonly UIApplication _uiApp;
        private readonly IUnitConverter _unitConverter;
        private readonly ContourLabelService _contourLabelService;
        private readonly ContourService _contourService;

        /// <summary>
        /// Fixed identifier returned as this updater's Guid.
        /// </summary>
        private Guid _Guid = new Guid("{141CD690-2A19-4378-A306-2B7A6FB00296}");
        private ChangeType _ChangeType;

        ElementFilter _ElementFilter;
        ElementFilter contoursFilter = typeof(ContourXData).GetExtensibleStorageFilter();

        public override Guid Guid => _Guid;
        /// <summary>
        /// The change type is created on first read and reused afterwards.
        /// </summary>
        public override ChangeType ChangeType => _ChangeType ?? (_ChangeType = Element.GetChangeTypeAny());

        public override string GetUpdaterName() => updaterName;
        public override string GetAdditionalInformation() => updaterInfo;


        /// <summary>
        /// Labels are recognised by carrying ContourLabelXData storage; the filter is built once,
        /// lazily.
        /// </summary>
        public override ElementFilter ElementFilter => _ElementFilter ?? (_ElementFilter = typeof(ContourLabelXData).GetExtensibleStorageFilter());

        /// <summary>
        /// Ids of labels this updater rewrote itself, skipped when their modification comes back
        /// through Execute; the list is emptied on the next idle.
        /// </summary>
        public HashSet<long> IgnoreElementIds { get; } = new HashSet<long>();

        public bool IsUpdating { get; set; } = false;

        public ContourLabelUpdater(UIApplication uiApplication,
            IUnitConverter unitConverter,
            ContourLabelService contourLabelService,
            ContourService contourService) : base(uiApplication)
        {
            _uiApp = uiApplication;
            _unitConverter = unitConverter;
            _contourLabelService = contourLabelService;
            _contourService = contourService;
        }

        public override void Execute(UpdaterData data)
        {
            // Re-entry guard: while it is set, further triggers, including those caused by the
            // edits below, are ignored until the Idling handler clears it.
            if (IsUpdating) return;

            Document doc = data.GetDocument();
            _unitConverter.Document = doc;

            IsUpdating = true;
            // Subscribing here makes the flag and the ignore list reset once Revit goes idle after
            // this change batch.
            _uiApp.Idling += Uiapp_Idling;

            // Only modified text notes with readable label data that this updater did not write
            // are considered.
            var moddifiedLabels = data.GetModifiedElementIds()
                .Select(id => doc.GetElement(id))
                .Where(x => ElementFilter.PassesFilter(x) && !IgnoreElementIds.Contains(x.Id.GetValue()))
                .OfType<TextNote>()
                .Select(x => (label: x, xdata: x.GetXData<ContourLabelXData>()))
                .Where(x => x.xdata is not null)
                .ToList();
            // Grouping by contour means several labels of one contour edited together yield a
            // single elevation.
            var labelGrps = moddifiedLabels.GroupBy(x => x.xdata.ContourId).ToList();

            var changedContours = new Dictionary<Guid, double>();
            var trimChars = new[] { ' ', '\r', '\n' };

            foreach (var grp in labelGrps)
            {
                // The new elevation comes from the first label whose trimmed text parses and
                // differs from the stored elevation, in display units, by more than the length
                // accuracy. With accuracy 0.01 and a stored 10.00, typing 12.5 counts as a change
                // (converted to internal units), but 10.004 does not.
                var res = grp.Select(x =>
                {
                    if (double.TryParse(x.label.Text.Trim(trimChars), out var oldEle) && Math.Abs(oldEle - _unitConverter.LengthFromInternal(x.xdata.Elevation)) > _unitConverter.LengthAccuracy) return (double?)_unitConverter.LengthToInternal(oldEle);
                    return null;
                }).FirstOrDefault(x => x.HasValue);

                // When there is no real change, the labels are marked as self-edited, and any
                // label whose text no longer parses is reset to the stored elevation rounded to
                // the accuracy.
                if (!res.HasValue)
                {
                    foreach (var e in grp)
                    {
                        IgnoreElementIds.Add(e.label.Id.GetValue());
                        if (!double.TryParse(e.label.Text, out _))
                        {
                            e.label.Text = $"{_unitConverter.LengthFromInternal(e.xdata.Elevation).RoundOff(_unitConverter.LengthAccuracy)}";
                        }
                    }

                    continue;
                }

                // The key is unique here because each group has a distinct ContourId.
                changedContours.Add(grp.Key, res.Value);
            }

            // IsUpdating stays set on this early return; only the Idling handler clears it.
            if (changedContours.Count == 0) return;

            // Gathers contour model curves of the changed contours from the whole document, not
            // just the modified set, grouped by contour id.
            var allCurvesGrps = new FilteredElementCollector(doc)
                    .OfClass(typeof(CurveElement))
                    .WherePasses(contoursFilter)
                    .OfType<ModelCurve>()
                    .Select(x => (curve: x, xdata: x.GetXData<ContourXData>()))
                    .Where(x => x.xdata is not null && changedContours.ContainsKey(x.xdata.ContourId))
                    .GroupBy(x => x.xdata.ContourId)
                    .ToList();


            // Gathers every label of each changed contour in the same way, so sibling labels that
            // were not edited are synced too.
            var allContourLabelGrps = new FilteredElementCollector(doc)
                .OfClass(typeof(TextNote))
                .WherePasses(ElementFilter)
                .OfType<TextNote>()
                .Select(x => (label: x, xdata: x.GetXData<ContourLabelXData>()))
                .Where(x => x.xdata is not null && changedContours.ContainsKey(x.xdata.ContourId))
                .GroupBy(x => x.xdata.ContourId)
                .ToList();


            foreach (var grp in allCurvesGrps)
            {
                UpdateCurvesElevation(grp, changedContours[grp.Key]);
            }


            foreach (var grp in allContourLabelGrps)
            {
                var changedEle = changedContours[grp.Key];
                var changedValStr = $"{_unitConverter.LengthFromInternal(changedEle).RoundOff(_unitConverter.LengthAccuracy)}";

                foreach (var label in grp)
                {
                    // The label is marked before it is edited so the resulting modification is
                    // skipped.
                    IgnoreElementIds.Add(label.label.Id.GetValue());

                    // Labels already at the new elevation are left untouched; the others,
                    // including the edited one, get rounded text and updated stored data.
                    if (!label.xdata.Elevation.IsAlmostEqual(changedEle))
                    {
                        label.label.Text = changedValStr;
                        label.xdata.Elevation = changedEle;
                        label.label.SetXData(label.xdata);
                    }
                }
            }
        }


        /// <summary>
        /// Takes the elevation base and contour id from the group's first curve; the group is never
        /// empty because it comes from GroupBy.
        /// </summary>
        void UpdateCurvesElevation(IEnumerable<(ModelCurve curve, ContourXData xdata)> curve_xdatas, double newElevation)
        {
            var cotnourOption = new SingleContourElevationOption
            {
                Elevation = newElevation,
                ElevationBase = curve_xdatas.First().xdata.ElevationBase,
            };

            var contourId = curve_xdatas.First().xdata.ContourId;

            _contourService.ChangeModelCurveElevation(curve_xdatas.Select(x => x.curve), cotnourOption, contourId);

        }


        public override ChangePriority GetChangePriority() => ChangePriority.Annotations;

        /// <summary>
        /// Runs once after each triggering Execute: it unsubscribes itself, reopens the updater,
        /// then clears the ignore list, discarding any exception from that step.
        /// </summary>
        private void Uiapp_Idling(object sender, IdlingEventArgs e)
        {
            if (sender is UIApplication uiApp)
            {
                uiApp.Idling -= Uiapp_Idling;
                IsUpdating = false;

                try
                {
                    AfterUpdatingHandler();
                }
                catch (Exception)
                {

                }
            }
        }

        void AfterUpdatingHandler()
        {
            IgnoreElementIds.Clear();
        }
    }
}
