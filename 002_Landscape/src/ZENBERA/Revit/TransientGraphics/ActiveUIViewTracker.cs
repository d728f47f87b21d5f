/*
 * Tracks the active view of each open Revit document and the UIView that shows it, and converts
 * the screen cursor position into view or model coordinates. ViewActivated updates
 * activeViewCache, the closing and closed events drop a document's UIView cache, and
 * GetActiveUIView combines both caches, fetching stale UIViews again. The coordinate methods build
 * a frame on the first zoom corner from the view's up and view directions. They scale the cursor's
 * pixel offset by the ratio between the zoom diagonal and the window diagonal.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using DA.Common.Services;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI.Events;
using System.Windows.Forms;
using View = Autodesk.Revit.DB.View;

using ZENBERA.Revit.TransientGraphics;

using static ViewExtension;
using static ElementIdExtensions;
using static XYZExtensions;

namespace ZENBERA.Revit.TransientGraphics;

public class ActiveUIViewTracker : IDisposable
{
    private UIApplication uiapp;
    /// <summary>
    /// For each document, an inner cache of UIViews by view id; its factory ignores the requested
    /// id and resolves the UIView of the active document's cached active view.
    /// </summary>
    private readonly MemoryCache<Document, MemoryCache<ElementId, UIView>> documentCache;
    private readonly MemoryCache<Document, View> activeViewCache;
    private Document? closingDocument;

    public ActiveUIViewTracker(UIApplication uiapp)
    {
        this.uiapp = uiapp;
        uiapp.ViewActivated += Uiapp_ViewActivated;
        uiapp.Application.DocumentClosed += Application_DocumentClosed;
        uiapp.Application.DocumentClosing += Application_DocumentClosing;

        documentCache = new(doc => new(_ => GetUIView(uiapp.ActiveUIDocument)));
        activeViewCache = new(doc => doc.ActiveView);
        // Seeds the cache with the view that is active at construction, since ViewActivated
        // reports only later switches.
        activeViewCache.Get(uiapp.ActiveUIDocument.Document);
    }

    private void Uiapp_ViewActivated(object? sender, ViewActivatedEventArgs e)
    {
        var view = e.CurrentActiveView;
        if (view is not null)
        {
            activeViewCache.Upsert(view.Document, view);
        }
    }

    /// <summary>
    /// The closed event carries no Document object, so the closing event stores the document for
    /// removal.
    /// </summary>
    private void Application_DocumentClosing(object? sender, DocumentClosingEventArgs e)
    {
        closingDocument = e.Document;
    }

    private void Application_DocumentClosed(object? sender, DocumentClosedEventArgs e)
    {
        if (closingDocument is not null && documentCache.ContainsKey(closingDocument))
            documentCache.Remove(closingDocument);
    }


    /// <summary>
    /// Получить текущее окно проекта.
    /// </summary>
    /// <returns></returns>
    public UIView? GetActiveUIView()
    {
        var doc = uiapp.ActiveUIDocument?.Document;
        if (doc is null) return null;

        var viewCache = activeViewCache.Get(doc);
        var uiViews = documentCache.Get(doc);
        var uiView = uiViews.Get(viewCache.Id);
        // A UIView whose window has closed is no longer valid; it is removed and requested again,
        // which gives null when no open UIView matches.
        if (uiView is not null && !uiView.IsValidObject)
        {
            uiViews.Remove(viewCache.Id);
            uiView = uiViews.Get(viewCache.Id);
        }
        return uiView;
    }

    /// <summary>
    /// Length of the zoom diagonal measured in the view plane, in model units, or null when there
    /// is no active UIView.
    /// </summary>
    public double? GetViewDiagonalLength()
    {
        var view = GetActiveUIView();
        if (view is null) return null;
        using var view2WorldTransform = GetView2WorldTransform(GetActiveView());
        using var world2ViewTransform = view2WorldTransform.Inverse;
        var corners = view.GetZoomCorners();
        return world2ViewTransform.OfVector(corners[1] - corners[0])
            .ChangeElevation(0)
            .GetLength();
    }
    /// <summary>
    /// Получить ЛСК для активного окна.
    /// </summary>
    /// <returns></returns>
    public (UIView? view, Transform ucs, XYZ normView) GetUIViewCoordinateInfo()
    {
        var view = GetActiveUIView();
        if (view is null)
            return (null, null, null)!;

        var viewDoc = uiapp.ActiveUIDocument.Document.ActiveView;
        var corners = view.GetZoomCorners();
        // X = Up × ViewDirection, Y = Up and Z = ViewDirection, so X points right on screen and
        // the origin sits at the first zoom corner.
        var transform = new Transform(Transform.Identity)
        {
            Origin = corners[0],
            BasisY = viewDoc.UpDirection,
            BasisZ = viewDoc.ViewDirection,
            BasisX = viewDoc.UpDirection.CrossProduct(viewDoc.ViewDirection)
        };
        using var w2v = transform.Inverse;
        var p0 = w2v.OfPoint(corners[0]);
        var normView = w2v.OfPoint(corners[1])
            .ChangeElevation(p0.Z) - p0;

        return (view, transform, normView);
    }
    /// <summary>
    /// Получить точку в координатах активного окна по положению мыши.
    /// Учитывается масштабирование и панорамирование.
    /// Точка в ЛСК вида.
    /// </summary>
    /// <returns>
    /// XYZ point,
    /// UCS, 
    /// Length world to view
    /// </returns>
    public (XYZ point, Transform ucs, XYZ normViewVec) GetViewCoordinateFromMouseLocation()
    {
        var mousePosition = Cursor.Position;

        var (view, ucs, normView) = GetUIViewCoordinateInfo();
        if (view is null)
            return default!;



        var viewRec = view.GetWindowRectangle();
        using var t = ucs.Inverse;
        var l2v = normView.GetLength();

        // Scale is model length per pixel, taken from the two diagonals. Example: an 800 by 600
        // pixel window has a 1000 px diagonal; with a 50-unit zoom diagonal the scale is 0.05, so
        // a cursor 200 px right of the left edge and 100 px above the bottom maps to (10, 5, 0). Y
        // is negated because screen Y grows downward.
        var pointWidth = Math.Sqrt(Math.Pow(viewRec.Right - viewRec.Left, 2) + Math.Pow(viewRec.Top - viewRec.Bottom, 2));
        var scale = l2v / pointWidth;
        var x = (mousePosition.X - viewRec.Left) * scale;
        var y = -(mousePosition.Y - viewRec.Bottom) * scale;
        var location = new XYZ(x, y, 0);
        return (location, ucs, normView);
    }

    /// <summary>
    /// Получить точку в координатах активного окна по положению мыши.
    /// Учитывается масштабирование и панорамирование.
    /// Точка в координатах модели.
    /// </summary>
    /// <returns></returns>
    public XYZ? GetCoordinateFromMouseLocation()
    {
        var mousePosition = Cursor.Position;

        var view = GetActiveUIView();
        if (view is null)
            return null;

        var viewDoc = uiapp.ActiveUIDocument.Document.ActiveView;
        var corners = view.GetZoomCorners();
        var viewRec = view.GetWindowRectangle();
        var transform = new Transform(Transform.Identity);
        transform.Origin = corners[0];
        transform.BasisY = viewDoc.UpDirection;
        transform.BasisZ = viewDoc.ViewDirection;
        transform.BasisX = viewDoc.UpDirection.CrossProduct(viewDoc.ViewDirection);

        using var T = transform;
        // Because the origin is corners[0], the inverse maps corners[1] straight onto the diagonal
        // vector in view coordinates.
        using var w2v = transform.Inverse;
        var p0 = w2v.OfPoint(corners[0]);
        var normView = w2v.OfPoint(corners[1])
            .ChangeElevation(0);

        var l2v = normView.GetLength();
        var pointWidth = Math.Sqrt(Math.Pow(viewRec.Right - viewRec.Left, 2) + Math.Pow(viewRec.Top - viewRec.Bottom, 2));
        var scale = l2v / pointWidth;
        var x = (mousePosition.X - viewRec.Left) * scale;
        var y = -(mousePosition.Y - viewRec.Bottom) * scale;
        var location = new XYZ(x, y, 0);
        // Maps the view-plane point back into model coordinates through the same frame.
        return T.OfPoint(location);
    }

    /// <summary>
    /// Получить UIView.
    /// </summary>
    /// <param name="uiDoc"></param>
    /// <returns></returns>
    private UIView GetUIView(UIDocument uiDoc)
    {
        var doc = uiDoc.Document;
        var viewCache = activeViewCache.Get(doc);
        var activeViewId = viewCache.Id;
        return uiDoc.GetOpenUIViews().FirstOrDefault(x => x.ViewId.IsEquals(activeViewId));
    }

    public View GetActiveView()
    {
        return uiapp.ActiveUIDocument?.ActiveView;
    }

    /// <summary>
    /// Runs only while uiapp is set and valid, and clears uiapp afterwards, so a second call does
    /// nothing.
    /// </summary>
    public void Dispose()
    {
        if (uiapp != null && uiapp.IsValidObject)
        {
            uiapp.ViewActivated -= Uiapp_ViewActivated;
            uiapp.Application.DocumentClosed -= Application_DocumentClosed;
            uiapp.Application.DocumentClosing -= Application_DocumentClosing;
            documentCache.Dispose();
            uiapp = null;
        }
    }


}
