// Stand-in for the host's API (Autodesk Revit 2025): ray casting against the model.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum FindReferenceTarget
    {
        Mesh = 1,
        Face = 4,
        All = 5,
    }

    public class ReferenceIntersector
    {
        public ReferenceIntersector(ElementFilter filter, FindReferenceTarget targetType, View3D view3d)
        {
            Filter = filter;
            TargetType = targetType;
            View = view3d;
        }

        internal ElementFilter Filter { get; }

        internal FindReferenceTarget TargetType { get; }

        internal View3D View { get; }

        public bool FindReferencesInRevitLinks { get; set; }

        /// <summary>
        /// The hits along direction from origin, nearest first. Not done yet in the stand-in.
        /// </summary>
        public IList<ReferenceWithContext> Find(XYZ origin, XYZ direction)
            => throw new NotImplementedException("The stand-in does not cast rays yet.");
    }

    public class ReferenceWithContext
    {
        private readonly Reference reference;

        internal ReferenceWithContext(Reference reference, double proximity)
        {
            this.reference = reference;
            Proximity = proximity;
        }

        public double Proximity { get; }

        public Reference GetReference() => reference;
    }
}
