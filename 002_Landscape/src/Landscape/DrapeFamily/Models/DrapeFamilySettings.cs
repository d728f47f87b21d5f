/*
 * Plain option holders with public fields and defaults: one class for placing draped instances and
 * one for updating them.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace Landscape.DrapeFamily.Models
{
    internal class DrapeFamilySettings
    {
        /// <summary>
        /// Revit stores lengths internally in feet, so 0.1 m ÷ 0.3048 m per foot gives about 0.328
        /// ft.
        /// </summary>
        public double Tolerance = 0.1 / 0.3048; // 100mm
        public double Offset;
        public bool IsOffsetFromParam;
        public string OffsetParameterName;
        public bool DetectHost = true;
        public bool DetectHostInLinkedProject;
        /// <summary>
        /// Starts empty, and host detection is on by default.
        /// </summary>
        public List<BuiltInCategory> Categories = new List<BuiltInCategory>();
        public bool UpdateOffset;
        public UpdateActionEnum UpdateAction;
        public bool DetectHostWhenUpdate;
    }

    internal class DrapeFamilyUpdateSettings 
    {
        public double Tolerance = 0.1 / 0.3048; // 100mm
        public bool IsChangeOffset;
        public double Offset;
        public bool DetectHost = true;
        public List<BuiltInCategory> Categories = new List<BuiltInCategory>();
    }
}
