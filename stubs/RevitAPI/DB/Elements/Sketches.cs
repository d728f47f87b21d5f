// Stand-in for the host's API (Autodesk Revit 2025): curve elements, sketch planes, sketches and sketch editing.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class CurveElement : Element
    {
        internal CurveElement(Curve curve, ElementId sketchPlaneId)
        {
            Location = new LocationCurve(curve) { Element = this };
            SketchPlaneId = sketchPlaneId ?? ElementId.InvalidElementId;
        }

        internal ElementId SketchPlaneId;

        internal ElementId LineStyleId = ElementId.InvalidElementId;

        /// <summary>
        /// The curve, whose Reference is this element's.
        /// </summary>
        public Curve GeometryCurve => Sketch.WithReference(((LocationCurve)Location).Curve, this);

        public void SetGeometryCurve(Curve curve, bool overrideJoins) => ((LocationCurve)Location).Curve = curve;

        public Element LineStyle
        {
            get => Document?.GetElement(LineStyleId) ?? Category?.GetGraphicsStyle(GraphicsStyleType.Projection);
            set
            {
                Document?.EnsureModifiable();
                LineStyleId = value?.Id ?? ElementId.InvalidElementId;
            }
        }

        /// <summary>
        /// Setting a plane parallel to the old one moves the curve onto it.
        /// </summary>
        public SketchPlane SketchPlane
        {
            get => Document?.GetElement(SketchPlaneId) as SketchPlane;
            set
            {
                Document?.EnsureModifiable();
                var oldPlane = SketchPlane?.GetPlane();
                var newPlane = value.GetPlane();
                if (oldPlane != null)
                {
                    if (!oldPlane.Normal.CrossProduct(newPlane.Normal).IsZeroLength())
                        throw new System.NotImplementedException("Moving a curve onto a plane that is not parallel to its own.");
                    Location.TransformBy(Transform.CreateTranslation(newPlane.Normal * (newPlane.Origin - oldPlane.Origin).DotProduct(newPlane.Normal)));
                }
                SketchPlaneId = value.Id;
            }
        }

        internal override bool IsDependentOn(Element owner) => owner is SketchPlane && owner.Id == SketchPlaneId;
    }

    public partial class ModelCurve : CurveElement
    {
        internal ModelCurve(Curve curve, ElementId sketchPlaneId) : base(curve, sketchPlaneId) { }

        /// <summary>
        /// The sketch whose profile this curve belongs to, or invalid for a free curve.
        /// </summary>
        internal ElementId SketchId = ElementId.InvalidElementId;

        internal override bool IsDependentOn(Element owner) => base.IsDependentOn(owner) || owner is Sketch && owner.Id == SketchId;
    }

    public partial class DetailCurve : CurveElement
    {
        internal DetailCurve(Curve curve, ElementId sketchPlaneId) : base(curve, sketchPlaneId) { }

        internal override bool IsDependentOn(Element owner) => owner.Id == OwnerViewId;
    }

    public partial class SketchPlane : Element
    {
        internal SketchPlane(Plane plane) { Plane = plane; }

        internal Plane Plane;

        /// <summary>
        /// The sketch that owns this plane (deleted with it), or invalid.
        /// </summary>
        internal ElementId OwnerId = ElementId.InvalidElementId;

        public static SketchPlane Create(Document document, Plane plane) => document.AddElement(new SketchPlane(plane));

        public Plane GetPlane() => Plane;

        internal override bool IsDependentOn(Element owner) => owner.Id == OwnerId;
    }

    /// <summary>
    /// A profile sketch: its ModelCurves (those whose SketchId is this sketch's) on its own plane,
    /// owned by a slab or an opening.
    /// </summary>
    public partial class Sketch : Element
    {
        internal Sketch() { }

        internal ElementId OwnerId = ElementId.InvalidElementId;

        internal ElementId SketchPlaneId = ElementId.InvalidElementId;

        public SketchPlane SketchPlane => Document?.GetElement(SketchPlaneId) as SketchPlane;

        /// <summary>
        /// The sketch's curves grouped into loops by their shared end points, in creation order.
        /// </summary>
        public CurveArrArray Profile
        {
            get
            {
                var result = new CurveArrArray();
                foreach (var loop in Loops())
                {
                    var array = new CurveArray();
                    foreach (var curve in loop) array.Add(curve.GeometryCurve);
                    result.Append(array);
                }
                return result;
            }
        }

        internal IEnumerable<ModelCurve> Curves => Document.Elements.OfType<ModelCurve>().Where(c => c.SketchId == Id).OrderBy(c => c.Id.Value);

        internal List<List<ModelCurve>> Loops()
        {
            var rest = Curves.ToList();
            var loops = new List<List<ModelCurve>>();
            while (rest.Count > 0)
            {
                var loop = new List<ModelCurve> { rest[0] };
                rest.RemoveAt(0);
                var start = loop[0].GeometryCurve.GetEndPoint(0);
                var end = loop[0].GeometryCurve.GetEndPoint(1);
                while (!end.IsAlmostEqualTo(start, Tolerance))
                {
                    var next = rest.FirstOrDefault(c => c.GeometryCurve.GetEndPoint(0).IsAlmostEqualTo(end, Tolerance) || c.GeometryCurve.GetEndPoint(1).IsAlmostEqualTo(end, Tolerance));
                    if (next == null) break;
                    rest.Remove(next);
                    loop.Add(next);
                    var curve = next.GeometryCurve;
                    end = curve.GetEndPoint(0).IsAlmostEqualTo(end, Tolerance) ? curve.GetEndPoint(1) : curve.GetEndPoint(0);
                }
                loops.Add(loop);
            }
            return loops;
        }

        private const double Tolerance = 1e-6;

        /// <summary>
        /// Moves the sketch's curves and plane.
        /// </summary>
        internal void TransformBy(Transform transform)
        {
            foreach (var curve in Curves) curve.Location.TransformBy(transform);
            if (SketchPlane is SketchPlane sketchPlane)
            {
                var plane = sketchPlane.Plane;
                sketchPlane.Plane = Plane.CreateByNormalAndOrigin(transform.OfVector(plane.Normal), transform.OfPoint(plane.Origin));
            }
        }

        /// <summary>
        /// Adds a copy of this sketch (its plane and curves) owned by owner; adds the new ids to ids and returns the copy's.
        /// </summary>
        internal ElementId CopyFor(Element owner, List<ElementId> ids)
        {
            var copy = Create(Document, owner, Loops().Select(l => l.Select(c => c.GeometryCurve)), SketchPlane.GetPlane());
            ids.AddRange(new[] { copy.Id, copy.SketchPlaneId }.Concat(copy.Curves.Select(c => c.Id)));
            return copy.Id;
        }

        internal override bool IsDependentOn(Element owner) => owner.Id == OwnerId;

        /// <summary>
        /// Adds a sketch owned by owner, its plane and one ModelCurve per curve, each curve moved
        /// along the plane's normal onto the plane.
        /// </summary>
        internal static Sketch Create(Document document, Element owner, IEnumerable<IEnumerable<Curve>> loops, Plane plane)
        {
            var sketch = document.AddElement(new Sketch { OwnerId = owner.Id });
            var sketchPlane = document.AddElement(new SketchPlane(plane) { OwnerId = sketch.Id });
            sketch.SketchPlaneId = sketchPlane.Id;
            var lines = document.Settings.Categories.get_Item(BuiltInCategory.OST_Lines);
            foreach (var loop in loops)
            {
                foreach (var curve in loop)
                {
                    var offset = (plane.Origin - curve.GetEndPoint(0)).DotProduct(plane.Normal);
                    var onPlane = System.Math.Abs(offset) < 1e-9 ? curve : curve.CreateTransformed(Transform.CreateTranslation(plane.Normal * offset));
                    document.AddElement(new ModelCurve(onPlane, sketchPlane.Id) { SketchId = sketch.Id, Category = lines });
                }
            }
            return sketch;
        }

        /// <summary>
        /// A copy of curve whose Reference is element's, as Revit hands out a curve element's curve.
        /// </summary>
        internal static Curve WithReference(Curve curve, Element element)
        {
            var copy = curve.Clone();
            copy.Reference = new Reference(element);
            return copy;
        }
    }

    public partial class SketchEditScope : EditScope
    {
        public SketchEditScope(Document document, string name) : base(document, name) { }

        internal ElementId SketchId = ElementId.InvalidElementId;

        public void Start(ElementId sketchId)
        {
            if (!(Document.GetElement(sketchId) is Sketch))
                throw new Exceptions.ArgumentException("The element is not a sketch.");
            Begin();
            SketchId = sketchId;
        }

        /// <summary>
        /// The sketch being edited in the document, or null.
        /// </summary>
        internal static Sketch EditedSketch(Document document)
            => document.ActiveEditScope is SketchEditScope { IsActive: true } scope ? document.GetElement(scope.SketchId) as Sketch : null;
    }
}
