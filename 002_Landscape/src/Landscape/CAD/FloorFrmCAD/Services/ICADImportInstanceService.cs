/*
 * Reads closed curve loops from an imported CAD instance, grouped by layer name and kept only
 * where the layer predicate accepts the name.
 */
using Autodesk.Revit.DB;

using System;
using System.Collections.Generic;

namespace Landscape.CAD.FloorFrmCAD.Services;

internal interface ICADImportInstanceService
{
    Dictionary<string, List<CurveLoop>> GetClosedLoopsWithLayer(ImportInstance importInstance, Predicate<string> layerFilter);
}
