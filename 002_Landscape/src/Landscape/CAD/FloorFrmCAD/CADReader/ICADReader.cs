/*
 * A CAD reader hands all its curves to a callback instead of returning them.
 */
using System;
using System.Collections.Generic;

namespace Landscape.CAD.FloorFrmCAD.CADReader;

internal interface ICADReader
{
    void GetAllCurves(Action<IEnumerable<CADCurve>> callback);
}
