// Stand-in for the host's API (Autodesk Revit 2025): the base of API objects and geometry.
using System;

namespace Autodesk.Revit.DB
{
    public partial class APIObject : IDisposable
    {
        public void Dispose() { }
    }

    /// <summary>
    /// Geometry compares by identity, not by shape: two objects are equal when they stand for the
    /// same piece of the model (an edge shared by two faces is one identity).
    /// </summary>
    public abstract partial class GeometryObject : APIObject
    {
        /// <summary>
        /// The identity this object stands for; a copy made to share it (the same edge seen from
        /// its second face) sets it to the first one's.
        /// </summary>
        internal object Identity;

        protected GeometryObject() { Identity = this; }

        public ElementId GraphicsStyleId { get; internal set; } = ElementId.InvalidElementId;

        public override bool Equals(object obj) => obj is GeometryObject other && ReferenceEquals(Identity, other.Identity);

        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(Identity);

        public static bool operator ==(GeometryObject a, GeometryObject b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(GeometryObject a, GeometryObject b) => !(a == b);
    }
}
