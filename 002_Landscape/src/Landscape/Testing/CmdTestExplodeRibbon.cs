/*
 * A test command lists the items on the ribbon panels of the "View" tab. For each item it invokes
 * a nonpublic getRibbonItem method through reflection to reach the underlying Autodesk.Windows
 * ribbon item. It then writes one tab-separated line per item, holding its Name, Id,
 * AutomationName and UID, to a fixed text file. The command returns Cancelled from both of its
 * exits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.IO;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB.Events;

using Autodesk.Windows;

using ZENBERA.Revit.TransientGraphics;
using ZENBERA.Revit.ObjectGrips;

using DA.WPF;
using DA.Common;

using System.Windows.Media.Media3D;
using Autodesk.Revit.DB.Architecture;

namespace Landscape.Testing
{
    [Transaction(TransactionMode.Manual)]
    public class CmdTestExplodeRibbon : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            #region Check Revit Version
            // If the version check fails, the command stops before reading the ribbon.
            if (AppInfo.CheckVersion(commandData.Application) == false) { return Result.Cancelled; }
            #endregion

            UIApplication uiApp = commandData.Application;
            UIDocument uiDoc = uiApp.ActiveUIDocument;
            Autodesk.Revit.ApplicationServices.Application app = uiApp.Application;
            Document doc = uiDoc.Document;

            // The panels are looked up by the tab name "View".
            var ribbons = uiApp.GetRibbonPanels("View");

            if(ribbons != null)
            {
                List<string> ribbonItemInfos = new List<string>();
                foreach(var panel in ribbons)
                {
                    foreach (var item in panel.GetItems())
                    {
                        // Items whose reflection call fails come back null and are left out of the
                        // file.
                        var ribbonItem = GetRibbonItem(item);
                        if (ribbonItem != null)
                        {
                            // Every line ends with a tab after the UID column.
                            ribbonItemInfos.Add($"{ribbonItem.Name}\t{ribbonItem.Id}\t{ribbonItem.AutomationName}\t{ribbonItem.UID}\t");
                        }
                    }
                }
                // WriteAllText replaces any existing file. Lines are joined with
                // Environment.NewLine, so an empty list gives an empty file.
                File.WriteAllText("C:\\Downloads\\abc.txt", string.Join(Environment.NewLine, ribbonItemInfos));
            }

            return Result.Cancelled;
        }

        /// <summary>
        /// GetMethod returns null when the item's runtime type has no such nonpublic instance
        /// method. The Invoke then throws, and the catch turns that into null. A result of another
        /// type also becomes null through the as cast.
        /// </summary>
        private Autodesk.Windows.RibbonItem GetRibbonItem(Autodesk.Revit.UI.RibbonItem item)
        {
            try
            {
                var ribbonItem = item.GetType().GetMethod("getRibbonItem", BindingFlags.Instance | BindingFlags.NonPublic);
                return ribbonItem.Invoke(item, null) as Autodesk.Windows.RibbonItem;
            }
            catch (System.Exception)
            {
                return null;
            }
        }
    }
}
