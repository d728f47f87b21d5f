using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Structure;
using ExtensibleStorageExtension.SimpleXData;
using Landscape.ElementOnPath;
using System.Data;

namespace Landscape.ElementOnPath.Services
{
    /// <summary>
    /// Service for handling ElementOnPath business logic
    /// </summary>
    public partial class ElementOnPathServices
    {
        private readonly RevitContext State;

        /// <summary>
        /// Construct a new instance of the ElementOnPathServices
        /// </summary>
        /// <param name="state">Access to Revit document</param>
        public ElementOnPathServices(RevitContext state)
        {
            State = state;
        }

        /// <summary>
        /// A temp list of curve elements. 
        /// In the case that the isJoinCurves option is checked, PolyCurves will be created by joining these curve elements
        /// </summary>
        private void SetCurves(IEnumerable<CurveElement> curveElements, bool isJoinConnectedCurves)
        {
            SetCurves(curveElements?.Select(x => x.GeometryCurve), isJoinConnectedCurves);
        }

        /// <summary>
        /// A temp list of curve. 
        /// In the case that the isJoinCurves option is checked, PolyCurves will be created by joining these curves
        /// </summary>
        private void SetCurves(IEnumerable<Curve> curves, bool isJoinConnectedCurves)
        {
            // When joining, connected curves are merged into shared paths. Otherwise each curve
            // becomes its own path and keeps its reference.
            PolyCurves = isJoinConnectedCurves ? PolyCurve.FromCurves(curves) : curves?.Select(c => new PolyCurve(c, c?.Reference)).ToList();
        }

        /// <summary>
        /// Get the PolyCurve from the existing family instances
        /// </summary>
        private void SetExistingObjects(ElementOnPathXData xdata)
        {
            if (!(xdata.CurveElementIds?.Count > 0))
                return;

            var curveElements = new List<CurveElement>();
            foreach (var id in xdata.CurveElementIds)
            {
                try
                {
                    // Ids that cannot be resolved or that are no longer curve elements are
                    // skipped, so the path is rebuilt from the curves that remain.
                    if (State.Document.GetElement(ElementIdExtensions.CreateElementId(id)) is CurveElement curveElement)
                        curveElements.Add(curveElement);
                }
                catch (Exception)
                {
                    continue;
                }
            }
            SetCurves(curveElements, true);

            // The stored curves must still join into exactly one path, because an edited group is
            // tied to a single path.
            if (!(PolyCurves?.Count > 0))
                throw new Exception("Can not get path.");
            if (PolyCurves.Count != 1)
                throw new Exception("Curve components of the path has been changed. Can not create a signle path.");
        }

        /// <summary>
        /// Option holder 
        /// </summary>
        public ElementOnPathOptions Options { get; private set; }

        /// <summary>
        /// Reset values for Options, an base on Options, retrieve revit elements to set Level, and Objects
        /// </summary>
        private void SetOptions(ElementOnPathOptions options)
        {
            Options = options;
            // Clears the cached Level and Objects, so they are looked up again from the new
            // options.
            Level = null;
            Objects = null;
        }

        /// <summary>
        /// Revit level element, retrieved based on the UniqueId of Options
        /// </summary>
        public Level Level
        {
            get
            {
                try
                {
                    // Cached after the first lookup. A missing level gives null rather than an
                    // exception.
                    _Level ??= State.Document.GetElement(Options.LevelUniqueId) as Level;
                }
                catch (Exception ex)
                {
                    throw new Exception($"Level Id is not valid {Options.LevelUniqueId}.\n{ex.Message}");
                }
                return _Level;
            }
            private set
            {
                _Level = value;
            }
        }
        private Level _Level;

        /// <summary>
        /// List of elements where the custom family instances can be placed along. Based on Options.ObjectIds
        /// </summary>
        public List<ElementId> Objects
        {
            get
            {
                // A pair key above 0 wins over its value. Ids are deduplicated, and ids that fail
                // to resolve or no longer exist are dropped. The result is cached until SetOptions
                // clears it.
                _Objects ??= Options?.ObjectIds?.Select(x => x.Key > 0 ? x.Key : x.Value).Distinct()
                        .Select(x => { try { return State.Document.GetElement(ElementIdExtensions.CreateElementId(x))?.Id; } catch { return null; } })
                        .Where(x => x != null)
                        .ToList();
                return _Objects;
            }
            private set { _Objects = value; }
        }
        private List<ElementId> _Objects;

        /// <summary>
        /// Get polycurve, from lines
        /// </summary>
        public List<PolyCurve> PolyCurves { get; private set; }

        /// <summary>
        /// Create new family instances from the polycurve, along with the setting options
        /// </summary>
        /// <param name="curves">curves to be rendered as the view detail item</param>
        /// <param name="options">setting options</param>
        /// <param name="isJoinCurves">User request on joining the curve or leave it as is</param>
        /// <returns>family instances</returns>
        public List<FamilyInstance> PlaceNewFamilyInstancesOnPath(IEnumerable<Curve> curves, ElementOnPathOptions options, bool isJoinCurves)
        {
            SetCurves(curves, isJoinCurves);
            SetOptions(options);

            if (!(PolyCurves?.Count > 0))
                throw new ArgumentException("No poly curve found");

            FamilySymbol symbol = null;
            try
            {
                symbol = State.Document.GetElement(Options.FamilySymbolUniqueId) as FamilySymbol;
                // A family type must be active before instances can be placed. A missing type
                // surfaces as a null reference here and is rethrown with the type id.
                if (!symbol.IsActive)
                    symbol.Activate();
            }
            catch (Exception ex)
            {
                throw new Exception($"Can not get Family type [{Options.FamilySymbolUniqueId}].\n{ex.Message}");
            }
            var view = Options.IsPlaceDetailItem ? State.Document.ActiveView : null;

            var retVal = new List<FamilyInstance>();
            foreach (PolyCurve pc in PolyCurves)
            {
                var locations = GetLocations(pc, Options);
                if (locations != null && locations.Count() > 0)
                {
                    var instances = new List<FamilyInstance>();
                    foreach (var location in locations)
                    {
                        var instance = CreateFamilyInstance(location, symbol, view);
                        if (instance != null)
                            instances.Add(instance);
                    }

                    if (instances.Count != 0)
                    {
                        // All instances on one path share one xdata with a new GUID, which is how
                        // the group is found again later. The stored curve ids let the path be
                        // rebuilt.
                        var xdata = new ElementOnPathXData 
                        { 
                            GUID = Guid.NewGuid().ToString(),
                            Options = Options,
                            CurveElementIds = pc.References?.Select(x => x.ElementId.GetValue()).ToList()
                        };
                        foreach (var instance in instances)
                        {
                            instance.SetXData(xdata);
                        }

                        retVal.AddRange(instances);
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Edit the existing family instance following the new settings.
        /// </summary>
        /// <param name="existingInstance">Instance to use as a guide for the name of the new or to-be-deleted instances</param>
        /// <returns>All new instances between previous and current lines</returns>
        public List<FamilyInstance> EditFamilyInstancesOnPath(FamilyInstance existingInstance, ElementOnPathOptions newOptions)
        {
            var xdata = existingInstance.GetXData<ElementOnPathXData>();
            // Rebuilds the single joined path from the stored curve element ids; throws if the
            // curves no longer join into exactly one path.
            SetExistingObjects(xdata);
            SetOptions(newOptions ?? xdata.Options);

            var view = Options.IsPlaceDetailItem ? State.Document.ActiveView : null;
            FamilySymbol symbol = null;
            try
            {
                symbol = State.Document.GetElement(Options.FamilySymbolUniqueId) as FamilySymbol;
                if (!symbol.IsActive)
                    symbol.Activate();
            }
            catch (Exception ex)
            {
                throw new Exception($"Can not get Family type [{Options.FamilySymbolUniqueId}].\n{ex.Message}");
            }

            var pc = PolyCurves.First();
            // The existing instances of the group come from a stack; each location reuses one of
            // them, and only when the stack runs out are new instances created.
            var instances = GetFamilyInstancesBySessionGUID(State.Document, new string[] { xdata.GUID })?.Values?.First();

            var locations = GetLocations(pc, Options);
            if (locations == null || locations.Count() <= 0)
                throw new Exception("There is no location to place family instance. Please check the options");

            var retVal = new List<FamilyInstance>();
            foreach (var location in locations)
            {
                if (instances?.Count > 0)
                {
                    var fi = instances.Pop();
                    UpdateFamilyInstance(location, fi);
                    if (!fi.Symbol.Id.IsEquals(symbol.Id))
                        fi.Symbol = symbol;
                    retVal.Add(fi);
                }
                else
                {
                    var instance = CreateFamilyInstance(location, symbol, view);
                    if (instance != null)
                        retVal.Add(instance);
                }
            }
            // Instances left over after all locations are filled are deleted, which shrinks the
            // group when there are now fewer locations.
            State.Document.Delete(instances?.Select(x => x.Id).ToArray());


            // A new GUID is given to the whole edited group, reused and newly created instances
            // alike, so they are found together as one group from then on.
            xdata.GUID = Guid.NewGuid().ToString();
            xdata.CurveElementIds = pc.References?.Select(x => x.ElementId.GetValue()).ToList();
            xdata.Options = Options;
            retVal.ForEach(x => x.SetXData(xdata));

            return retVal;
        }

        /// <summary>
        /// GUID on ElementOnPathXData is used to identify the element could be created alongside one "line"
        /// </summary>
        public List<FamilyInstance> GetFamilyInstancesWithSameSessionGUID(FamilyInstance element)
        {
            var xdata = element.GetXData<ElementOnPathXData>();
            if (xdata == null) 
                return null;

            // Throws if no instance carrying the xdata schema is found, because First runs on an
            // empty sequence.
            return GetFamilyInstancesBySessionGUID(element.Document, new string[] { xdata.GUID })?.Values?.First()?.ToList();
        }

        /// <summary>
        /// Collect the family instances carrying ElementOnPathXData, grouped by their session GUID.
        /// </summary>
        /// <param name="doc">RevitDocument</param>
        /// <param name="GUIDs">Session GUID of ElementOnPathXData</param>
        /// <returns>All instances have the same GUIDs from the parameter</returns>
        private Dictionary<string, Stack<FamilyInstance>> GetFamilyInstancesBySessionGUID(Document doc, IEnumerable<string> GUIDs)
        {
            if (GUIDs == null || GUIDs.Count() <= 0)
                throw new ArgumentException("GUIDs is empty");

            var filter = new ExtensibleStorageFilter(SimpleXDataExtension.LookupSchema<ElementOnPathXData>().GUID);
            var instances = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance))?.WherePasses(filter)?.Cast<FamilyInstance>();
            if (instances == null || instances.Count() <= 0)
                return null;

            var retVal = new Dictionary<string, Stack<FamilyInstance>>();
            foreach (var instance in instances)
            {
                var xdata = instance.GetXData<ElementOnPathXData>();
                if (GUIDs.Contains(xdata.GUID))
                {
                    // Instances are grouped in stacks keyed by GUID, so popping a stack gives back
                    // instances in reverse order of collection.
                    if (retVal.Count <= 0 || !retVal.ContainsKey(xdata.GUID))
                        retVal.Add(xdata.GUID, new Stack<FamilyInstance>([instance]));
                    else
                        retVal[xdata.GUID].Push(instance);
                }
            }
            return retVal;
        }

        /// <summary>
        /// GUID on ElementOnPathXData is used to identify the element could be created alongside one "line"
        /// </summary>
        public List<FamilyInstance> UpdateFamilyInstancesOnPath(IEnumerable<FamilyInstance> existingInstances)
        {
            return null;
        }
        
        /// <summary>
        /// Create a new family instance at the location of the parameter, along with the view if needed
        /// </summary>
        /// <param name="location">Should con column as BasisY, so we can calculate the rotation</param>
        /// <param name="familySymbol">Target family type</param>
        /// <param name="view">If None, Element will be placed based on vertical projection. If defined, it will be placed as view detail item</param>
        /// <returns>New family instance</returns>
        private FamilyInstance CreateFamilyInstance(Transform location, FamilySymbol familySymbol, View view)
        {
            FamilyInstance retVal = null;
            if (view != null)
                retVal = State.Document.Create.NewFamilyInstance(location.Origin, familySymbol, view);
            else
                retVal = State.Document.Create.NewFamilyInstance(location.Origin, familySymbol, default(StructuralType));

            var angle = GetRotationAngle(location);
            if (angle is not null)
                ElementTransformUtils.RotateElement(State.Document, retVal.Id, Autodesk.Revit.DB.Line.CreateBound(location.Origin, location.Origin - XYZ.BasisZ), angle.Value);

            return retVal;
        }

        /// <summary>
        /// Based on the final transformation and the option, calculate the rotation angle around the vertical axis, in anti-clockwise order, in radian
        /// </summary>
        private double? GetRotationAngle(Transform location, Transform currentElemTransform = null)
        {
            // When an existing transform is given, its current rotation is subtracted first, so
            // the result is a relative rotation that brings the instance to the target angle.
            double? retVal = default;
            if (currentElemTransform is not null)
                retVal = -XYZ.BasisY.AngleOnPlaneTo(currentElemTransform.BasisY, -XYZ.BasisZ);

            if (Options.IsAlongPath)
            {
                // Aligns the family's Y axis with the path tangent (BasisX) and then adds the user
                // angle. With neither along nor facing set, null means a new instance is not
                // rotated.
                retVal = (retVal.HasValue ? retVal.Value : 0) + XYZ.BasisY.AngleOnPlaneTo(location.BasisX, -XYZ.BasisZ) + Options.AlongPathAngle;
            }
            else if (Options.IsFacingPath)
            {
                retVal = (retVal.HasValue ? retVal.Value : 0) + XYZ.BasisY.AngleOnPlaneTo(location.BasisY, -XYZ.BasisZ) + Options.FacingPathAngle;
            }

            return retVal;
        }

        /// <summary>
        /// Update the transform of the existing instance, include the position, and the rotation angle
        /// </summary>
        /// <param name="location">the new translation</param>
        /// <param name="fi">the instance that needs updating</param>
        private void UpdateFamilyInstance(Transform location, FamilyInstance fi)
        {
            var currentElemTransform = fi.GetTotalTransform();
            // Moves by the difference between the target and the current origin, because
            // MoveElement takes a translation vector, not a position.
            ElementTransformUtils.MoveElement(State.Document, fi.Id, new XYZ(location.Origin.X - currentElemTransform.Origin.X, location.Origin.Y - currentElemTransform.Origin.Y, location.Origin.Z - currentElemTransform.Origin.Z));

            var angle = GetRotationAngle(location, currentElemTransform);
            if (angle is not null)
                ElementTransformUtils.RotateElement(State.Document, fi.Id, Autodesk.Revit.DB.Line.CreateBound(location.Origin, location.Origin - XYZ.BasisZ), angle.Value);
        }

        /// <summary>
        /// Get the points list, alone the polyline (one of the PolyCurve of PolyCurve extension) 
        /// </summary>
        /// <param name="options">options</param>
        /// <param name="curves">lines</param>
        /// <param name="isJoinConnectedCurves">Join connected curves into a single path or keep each curve as its own path</param>
        /// <returns>locations</returns>
        public IEnumerable<Transform> GetLocations(ElementOnPathOptions options, IEnumerable<Curve> curves, bool isJoinConnectedCurves)
        {
            SetOptions(options);
            SetCurves(curves, isJoinConnectedCurves);

            if (Options is null || !(PolyCurves?.Count > 0))
                return null;

            var retVal = new List<Transform>();
            foreach (var pc in PolyCurves)
            {
                var locations = GetLocations(pc, Options);
                if (locations != null)
                    retVal.AddRange(locations);
            }

            return retVal;
        }

        /// <summary>
        /// Get the points list, alone the "line" represented by polyCurve
        /// </summary>
        /// <param name="existingInstance">Use to find the curves which is used to create this instance</param>
        /// <param name="newOptions">setting options. If null, use the options in Xdata of the existing instance</param>
        /// <returns>locations</returns>
        public IEnumerable<Transform> GetLocations(ElementOnPathOptions newOptions, FamilyInstance existingInstance)
        {
            var xData = existingInstance.GetXData<ElementOnPathXData>();
            SetExistingObjects(xData);
            SetOptions(newOptions ?? xData.Options);

            if (Options == null || !(PolyCurves?.Count > 0))
                return null;

            var pc = PolyCurves?.First();
            return GetLocations(pc, Options);
        }

        /// <summary>
        /// Create a list of points, following the path, based on the polyCurve and the option
        /// </summary>
        /// <param name="pc">polyCurve defines a path</param>
        /// <param name="options">setting options</param>
        /// <returns>List of point, along the path</returns>
        private IEnumerable<Transform> GetLocations(PolyCurve pc, ElementOnPathOptions options)
        {
            // Parameters are measured along the XY length of the path, and each point is shifted
            // sideways by OffsetFromPath.
            var locations = GetParameters(pc, options)
                ?.Select(x => pc.XY_ComputeOffset(x, false, options.OffsetFromPath));
            if (locations == null || locations.Count() == 0)
                return null;

            // Detail items keep the path's own elevation. Level placement sets Z to the level
            // elevation plus VerticalOffset. Object placement projects onto the chosen objects. If
            // none of these modes is set, null is returned.
            if (options.IsPlaceDetailItem)
                return locations;
            if (options.IsOnLevel)
                return ProjectToLevel(locations, options);
            if (options.IsTopObjects)
                return ProjectToElement(locations, options);

            return null;
        }

        /// <summary>
        /// Project locations onto an element surface
        /// </summary>
        private IEnumerable<Transform> ProjectToElement(IEnumerable<Transform> locations, ElementOnPathOptions options)
        {
            var translate = new XYZ(0, 0, options.VerticalOffset);
            // The transforms are changed in place, so the offset is applied once, here, and not
            // again each time the caller enumerates the result.
            return GetVerticalProjectionToElement(locations.ToList()).Select(tf => { tf.Origin += translate; return tf; }).ToList();
        }

        /// <summary>
        /// Project locations onto the Level reference
        /// </summary>
        /// <returns>Projection points</returns>
        private IEnumerable<Transform> ProjectToLevel(IEnumerable<Transform> locations, ElementOnPathOptions options)
        {
            // Z is absolute: level project elevation plus VerticalOffset. The point's original
            // elevation is dropped.
            var level = Level.ProjectElevation + options.VerticalOffset;
            return locations?.Select(item => 
            { 
                item.Origin = new XYZ(item.Origin.X, item.Origin.Y, level); 
                return item; 
            });
        }

        /// <summary>
        /// Based on the total length of the path, options (both path parameters and placement abjects), calculate the parameters of the points
        /// </summary>
        /// <param name="pc">PolyCurve</param>
        /// <param name="options">options</param>
        /// <returns>Parameters along the path</returns>
        private List<double> GetParameters(PolyCurve pc, ElementOnPathOptions options)
        {
            var retVal = new List<double>();
            // Clamps a parameter into [0, XYLength] so no location falls outside the path.
            Func<double, double> getValidParam = parameter => parameter > pc.XYLength ? pc.XYLength : parameter < 0 ? 0 : parameter;
            Action<double> validateParam = parameter => retVal.Add(getValidParam(parameter));

            var offsetX = Math.Abs(options.OffsetFromStart);
            offsetX = getValidParam(offsetX);

            // Parameter of the end point, measured back from the path end. Example: XYLength 20
            // and OffsetFromEnd 3 give 17. Both offsets are taken as absolute values and clamped
            // into [0, XYLength].
            var offsetZ = pc.XYLength - Math.Abs(options.OffsetFromEnd);
            offsetZ = getValidParam(offsetZ);

            retVal.Add(offsetX);

            // When the start and end coincide only one parameter is produced, whichever spacing
            // mode is chosen.
            if (offsetX == offsetZ)
                return retVal;

            if (options.IsByNumberOfLocations)
            {
                // By number of locations
                var distance = (offsetZ - offsetX) / (options.NumberOfLocations - 1);
                for (int i = 1; i < options.NumberOfLocations; i++)
                {
                    validateParam(retVal.Last() + distance);
                }
            }
            else if (options.IsFixedDistance)
            {
                // The first step starts from offsetX; offsetZ is always added after the loop, so
                // the last gap may be shorter than MinDistance.
                var d = retVal.Last() + options.MinDistance;
                while (d < offsetZ)
                {
                    validateParam(d);
                    d += options.MinDistance;
                }
                validateParam(offsetZ);
            }
            else
            {
                // By distance
                var distances = new List<double>();
                var dif = options.MaxDistance - options.MinDistance;
                var dSum = offsetX;
                var r = new Random();
                double d;
                // Draws random gaps until the running position would reach or pass offsetZ; the
                // gap that crosses it is not kept.
                do
                {
                    // A random gap in [MinDistance, MaxDistance).
                    d = options.MinDistance + r.NextDouble() * dif;
                    dSum += d;
                    if (!(dSum < offsetZ)) 
                        break;
                    distances.Add(d);
                } while (true);
                // Backs out the draw that crossed offsetZ, so dSum is the position of the last
                // accepted point. Example: offsetX 0, offsetZ 10, draws 4, 4, 3 give dSum 11, then
                // 8, rest 2.
                dSum -= d;

                // Whatever is left between the last random point and offsetZ; if it is shorter
                // than MinDistance the final gap would break the minimum spacing.
                var rest = offsetZ - dSum;
                if (rest > 0 && rest < options.MinDistance)
                {
                    var maxAdded = distances.Sum(x => options.MaxDistance - x);
                    var minDeduction = distances.Sum(x => x - options.MinDistance);
                    // The 1.1 factor asks for some spare capacity before stretching gaps, so the
                    // random share loop can reach zero; otherwise gaps are shrunk to grow the last
                    // gap up to MinDistance.
                    if (maxAdded > 1.1 * rest)
                    {
                        // Spreads the short remainder over earlier gaps, each gaining at most a
                        // random share of its room up to MaxDistance, so the final point lands on
                        // offsetZ without a gap below MinDistance.
                        while (!GeometryUtil.IsAlmostEqual(rest, 0))
                        {
                            for (int i = 0; i < distances.Count; i++)
                            {
                                var amount = Math.Min((options.MaxDistance - distances[i]) * r.NextDouble(), rest);
                                distances[i] += amount;
                                rest -= amount;
                                if (GeometryUtil.IsAlmostEqual(rest, 0))
                                    break;
                            }
                        }
                    }
                    else if (minDeduction > 1.1 * (options.MinDistance - rest))
                    {
                        while (rest < options.MinDistance)
                        {
                            for (int i = 0; i < distances.Count; i++)
                            {
                                var amount = Math.Min((distances[i] - options.MinDistance) * r.NextDouble(), rest);
                                distances[i] -= amount;
                                rest += amount;
                                if (rest >= options.MinDistance)
                                    break;
                            }
                        }
                    }
                }

                for (int i = 0; i < distances.Count; i++)
                {
                    validateParam(retVal.Last() + distances[i]);
                }

                // Snaps the final parameter onto offsetZ when the spread gaps land on it or
                // overshoot it, and otherwise appends offsetZ as its own point.
                if (GeometryUtil.IsAlmostEqual(retVal.Last(), offsetZ) || retVal.Last() > offsetZ)
                    retVal[retVal.Count - 1] = offsetZ;
                else
                    retVal.Add(offsetZ);
            }

            // The start and end points are always computed first and dropped afterwards, so
            // spacing stays measured from the offsets even when those points are not placed.
            if (!options.IsPlaceAtStart)
                retVal.RemoveAt(0);

            // The Count check guards against removing from a list that became empty after the
            // start point was dropped.
            if (!options.IsPlaceAtEnd && retVal.Count > 0)
                retVal.RemoveAt(retVal.Count - 1);

            return retVal;
        }

        /// <summary>
        /// Vertical Projection of points to element surface
        /// </summary>
        /// <param name="seedLocations">list of points seeded alonge the path</param>
        /// <returns>list of points that is projected onto vertical surface of an element</returns>
        private Transform[] GetVerticalProjectionToElement(IList<Transform> seedLocations)
        {
            if (seedLocations == null)
                throw new Exception("Projection points is null");
            if (seedLocations.Count == 0)
                throw new Exception("No point to project");

            var retVal = new Transform[seedLocations.Count];

            try
            {
                // Projection runs inside a temporary transaction. Any exception is swallowed, so
                // slots that were not filled stay null in the returned array.
                State.Document.NewTransaction("temp", false, () => ProjectSeedLocations(seedLocations, retVal));
            }
            catch
            { }

            return retVal;
        }

        /// <summary>
        /// Check whether the hit reference belongs to one of the selected objects, directly or through a link
        /// </summary>
        private bool IsSelectedObject(ReferenceWithContext x)
        {
            var reference = x.GetReference();
            // A reference with no linked element is matched against the Value of each ObjectIds
            // pair. A reference from a link must match Key as the link instance and Value as the
            // element inside it.
            if (reference.LinkedElementId == null || reference.LinkedElementId == ElementId.InvalidElementId)
                return Options.ObjectIds.Any(pair => reference.ElementId.IsEquals(pair.Value));

            return Options.ObjectIds.Any(pair => reference.ElementId.IsEquals(pair.Key) && reference.LinkedElementId.IsEquals(pair.Value));
        }

        /// <summary>
        /// Check whether the hit reference is a topography or an element with solid geometry
        /// </summary>
        private bool IsProjectableElement(ReferenceWithContext x)
        {
            var reference = x.GetReference();
            var element = State.Document.GetElement(reference);
            // For a hit in a linked model, the element is looked up in the link document.
            if (element is RevitLinkInstance link)
                element = link.GetLinkDocument().GetElement(reference.LinkedElementId);

            // Topography counts as projectable without a solid check.
            if (element is TopographySurface)
                return true;
            if (element == null)
                return false;

            return GeometryUtil.GetAllSolids(element, null)?.Count > 0;
        }
    }
}
