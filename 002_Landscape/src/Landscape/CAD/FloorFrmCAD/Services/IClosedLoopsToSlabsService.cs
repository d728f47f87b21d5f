/*
 * Creates Revit floors or toposolids from closed curve loops in a document, both driven by the
 * same ClosedLoopsToFloorsOption settings and returning the created elements.
 */
using Autodesk.Revit.DB;
using Landscape.CAD.FloorFrmCAD.Models;
using System.Collections.Generic;

namespace Landscape.CAD.FloorFrmCAD.Services;

internal interface IClosedLoopsToSlabsService
{
    List<Floor> CreateFloors(Document doc, IEnumerable<CurveLoop> curveLoops, ClosedLoopsToFloorsOption option);

    List<Toposolid> CreateToposolids(Document doc, IEnumerable<CurveLoop> curveLoops, ClosedLoopsToFloorsOption option);
}
