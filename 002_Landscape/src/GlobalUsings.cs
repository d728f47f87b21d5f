// Names the project's files use with no using of their own.
global using System;
global using System.Collections.Generic;
global using System.IO;
global using System.Linq;
global using Autodesk.Revit.DB;
global using Autodesk.Revit.DB.ExtensibleStorage;
global using Autodesk.Revit.UI;
global using DA.Common.Extensions;
global using DA.WPF;
global using Landscape.FloorByTopo.Services;
global using Shared_Revit;
