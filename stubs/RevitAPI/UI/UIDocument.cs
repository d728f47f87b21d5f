// Stand-in for the host's API (Autodesk Revit 2025): the UI document, its open view windows and window rectangles.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    /// <summary>
    /// A thin wrapper, as in Revit: every UIDocument of one Document shares its selection and open views.
    /// </summary>
    public partial class UIDocument
    {
        internal sealed partial class State
        {
            internal Selection.Selection Selection;
            internal readonly List<UIView> OpenUIViews = new List<UIView>();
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
        /// The open window showing view, opened (with UIView's default rectangle and extent) when there is none.
        /// </summary>
        private void OpenUIView(View view)
        {
            if (state.OpenUIViews.All(v => v.ViewId != view.Id)) state.OpenUIViews.Add(new UIView(view));
        }

        public IList<UIView> GetOpenUIViews()
        {
            if (Document.ActiveView != null) OpenUIView(Document.ActiveView);
            return new List<UIView>(state.OpenUIViews);
        }

        // Nothing is drawn here.
        public void RefreshActiveView() { }

        public void UpdateAllOpenViews() { }
    }

    public partial class UIView
    {
        internal UIView(View view) { this.view = view; }

        private readonly View view;

        public ElementId ViewId => view.Id;

        // The window stays open while its view exists.
        public bool IsValidObject => view.IsValidObject;

        // No window exists here; any non-degenerate one does (inferred): 1000 x 800 px showing 100 x 80 ft.
        public Rectangle GetWindowRectangle() => new Rectangle(0, 0, 1000, 800);

        /// <summary>
        /// The lower-left and upper-right corners of the window's extent, in model coordinates: 100 x 80 ft
        /// about the view's origin, in the view's plane.
        /// </summary>
        public IList<XYZ> GetZoomCorners()
        {
            var half = 50 * view.UpDirection.CrossProduct(view.ViewDirection) + 40 * view.UpDirection;
            return new List<XYZ> { view.Origin - half, view.Origin + half };
        }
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

        public int Left { get; }

        public int Top { get; }

        public int Right { get; }

        public int Bottom { get; }
    }
}
