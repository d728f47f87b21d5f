/*
 * Shows a rubber-band line from a base point to the mouse cursor. An application-level mouse hook
 * fires on each move, ActiveUIViewTracker converts the cursor to model coordinates, and the base
 * class redraws a single bound line. Dispose detaches the hook before the base cleanup runs.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using System;
using System.Windows.Forms;
using Gma.System.MouseKeyHook;
using ZENBERA.Revit.TransientGraphics;

namespace ZENBERA.Revit.DrawingJigs
{
    internal class LineJig : DrawingJigBase
    {
        public XYZ BasePoint { get; set; }

        private IKeyboardMouseEvents m_GlobalHook;
        private readonly ActiveUIViewTracker activeUIViewTracker;


        public LineJig(XYZ basePoint, UIApplication uiapp, ActiveUIViewTracker activeUIViewTracker) : base(uiapp)
        {
            this.BasePoint = basePoint;
            this.activeUIViewTracker = activeUIViewTracker;
            Init();
        }
        public LineJig(XYZ basePoint, UIApplication uiapp, DrawingJigDisplayOptions options, ActiveUIViewTracker activeUIViewTracker) : base(uiapp, options)
        {
            BasePoint = basePoint;
            this.activeUIViewTracker = activeUIViewTracker;
            Init();
        }

        private void Init()
        {
            var g = Hook.AppEvents();
            m_GlobalHook = g;
            g.MouseMove += M_GlobalHook_MouseMove;
        }

        /// <summary>
        /// Without a base point, the first cursor position that can be resolved becomes the base
        /// point, and nothing is drawn yet.
        /// </summary>
        private void M_GlobalHook_MouseMove(object sender, MouseEventArgs e)
        {
            var location = activeUIViewTracker.GetCoordinateFromMouseLocation();
            if (location is null)
                return;

            if (BasePoint is null)
            {
                BasePoint = location;
                return;
            }
            if (IsTooCloseToBasePoint(location))
                return;

            SetNewCurve(Line.CreateBound(BasePoint, location));
        }
        /// <summary>
        /// A point counts as near only when all three axis differences are below 0.0026; offsets of
        /// 0.001 in X and 0.01 in Y still draw a line.
        /// </summary>
        bool IsTooCloseToBasePoint(XYZ location) =>
            Math.Abs(location.X - BasePoint.X) < 0.0026 &&
            Math.Abs(location.Y - BasePoint.Y) < 0.0026 &&
            Math.Abs(location.Z - BasePoint.Z) < 0.0026;



        public override void Dispose()
        {
            m_GlobalHook.MouseMove -= M_GlobalHook_MouseMove;
            m_GlobalHook.Dispose();
            base.Dispose();
        }
    }
}
