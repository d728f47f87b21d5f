// Stand-in for the host's API (Autodesk Revit 2025): an extensible storage schema.
using System;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public class Schema
    {
        internal Schema(Guid guid) { GUID = guid; }

        public Guid GUID { get; }
    }
}
