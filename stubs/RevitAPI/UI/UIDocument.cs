// Stand-in for the host's API (Autodesk Revit 2025): the UI document, its open view windows and window rectangles.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    /// <summary>
    /// A thin wrapper, as in Revit: every UIDocument of one Document shares its selection, open
    /// views and redraw counts.
    /// </summary>
    public partial class UIDocument
    {
        internal sealed partial class State
        {
            internal Selection.Selection Selection;
            internal readonly List<UIView> OpenUIViews = new List<UIView>();
            internal int UpdateAllOpenViewsCount;
            internal int RefreshActiveViewCount;
        }

        private static readonly ConditionalWeakTable<Document, State> states = new ConditionalWeakTable<Document, State>();

        private readonly State state;

        public UIDocument(Document document)
        {
            Document = document ?? throw new ArgumentNullException(nameof(document));
            state = states.GetValue(document, d => new State { Selection = new Selection.Selection(d) });
            if (document.ActiveView != null) OpenUIView(document.ActiveView);
        }

        public Document Document { get; }

        public UIApplication Application => UIApplication.For(Document.Application);

        public Selection.Selection Selection => state.Selection;

        /// <summary>
        /// Setting it opens a window for the view if none is open and raises ViewActivated.
        /// </summary>
        public View ActiveView
        {
            get => Document.ActiveView;
            set
            {
                if (value == null) throw new ArgumentNullException(nameof(value));
                var previous = Document.ActiveView;
                Document.ActiveView = value;
                OpenUIView(value);
                if (previous?.Id != value.Id) Application?.RaiseViewActivated(value);
            }
        }

        /// <summary>
        /// The windows open on this document; ActiveView's is opened on use.
        /// </summary>
        internal List<UIView> OpenUIViews => state.OpenUIViews;

        internal int UpdateAllOpenViewsCount => state.UpdateAllOpenViewsCount;

        internal int RefreshActiveViewCount => state.RefreshActiveViewCount;

        /// <summary>
        /// The open window showing view, opened (with UIView's default rectangle and corners) when there is none.
        /// </summary>
        internal UIView OpenUIView(View view)
        {
            var uiview = state.OpenUIViews.FirstOrDefault(v => v.ViewId == view.Id);
            if (uiview == null) state.OpenUIViews.Add(uiview = new UIView(view.Id));
            return uiview;
        }

        public IList<UIView> GetOpenUIViews()
        {
            if (Document.ActiveView != null) OpenUIView(Document.ActiveView);
            return new List<UIView>(state.OpenUIViews);
        }

        public void RefreshActiveView() => state.RefreshActiveViewCount++;

        public void UpdateAllOpenViews() => state.UpdateAllOpenViewsCount++;
    }

    public partial class UIView
    {
        internal UIView(ElementId viewId) { ViewId = viewId; }

        public ElementId ViewId { get; }

        // Defaults (inferred, any non-degenerate window): a 1000 x 800 px window showing 100 x 80 ft.
        internal Rectangle WindowRectangle = new Rectangle(0, 0, 1000, 800);

        internal XYZ ZoomCorner0 = new XYZ(-50, -40, 0);

        internal XYZ ZoomCorner1 = new XYZ(50, 40, 0);

        public Rectangle GetWindowRectangle() => WindowRectangle;

        /// <summary>
        /// The lower-left and upper-right corners of the window's extent, in model coordinates.
        /// </summary>
        public IList<XYZ> GetZoomCorners() => new List<XYZ> { ZoomCorner0, ZoomCorner1 };
    }
}

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A window rectangle in screen pixels (Top above Bottom, so Top &lt; Bottom).
    /// </summary>
    public partial class Rectangle
    {
        internal Rectangle(int left, int top, int right, int bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public int Left { get; internal set; }

        public int Top { get; internal set; }

        public int Right { get; internal set; }

        public int Bottom { get; internal set; }
    }
}
