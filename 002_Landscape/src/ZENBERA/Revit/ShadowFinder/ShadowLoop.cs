/*
 * Holds one polygon's points and any nested loops of the same type.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Collections.Generic;

namespace ZENBERA.Revit.ShadowFinder
{
    internal class ShadowLoop
    {
      public List<XYZ> MainLoop { get; set; }
      public List<ShadowLoop> InnerLoops { get; set; }
    }
}
