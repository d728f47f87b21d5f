/*
 * Draws temporary points, cubes, curves, arrows, axis sliders, edges and elements in Revit views
 * through the DirectContext3D external service, without changing the model. Each Add call builds a
 * string key, drops any cached item under that key, and queues a new cache item. The view refresh
 * it triggers makes Revit call RenderScene. RenderScene drains the queue, generates each item's
 * buffers, files it in the key-to-item cache, widens the shared outline, and in the transparent
 * pass flushes every cached buffer as triangles. When display is relative to the view, mouse-up
 * and wheel events start a short timer that re-measures the view diagonal; a change of more than
 * 10% flags every cached item for buffer regeneration.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.UI;
using ZENBERA.Revit.TransientGraphics.BufferCache;
using Gma.System.MouseKeyHook;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Curve = Autodesk.Revit.DB.Curve;
using Document = Autodesk.Revit.DB.Document;
using Element = Autodesk.Revit.DB.Element;
using Timer = System.Windows.Forms.Timer;
using Transform = Autodesk.Revit.DB.Transform;
using View = Autodesk.Revit.DB.View;
using XYZ = Autodesk.Revit.DB.XYZ;
namespace ZENBERA.Revit.TransientGraphics;

/// <summary>
/// Registers itself with Revit's DirectContext3D service on the first Add, so an instance with
/// nothing added never draws. The instance holds all the draw state. Dispose unregisters it and
/// releases the mouse hook.
/// </summary>
internal sealed class TransientGraphicsServer :
    IDirectContext3DServer,
    IDisposable
{
    #region private fields

    //From Guid.NewGuid
    private readonly Guid m_guid;

    //Consts
    private const string GroupSeparator = "#";

    /// <summary>
    /// Union of the outlines of the cached items, returned to Revit as the bounding box. It stays
    /// null until RenderScene stores its first item.
    /// </summary>
    private Outline? m_outline;
    /// <summary>
    /// Delay timer between mouse activity and the view-size check. It exists only when
    /// IsRelativeToView is set.
    /// </summary>
    private Timer _eventTimer;

    //References:
    private readonly UIApplication m_uiApp;
    /// <summary>
    /// Supplies the active view's diagonal length, which drives buffer regeneration.
    /// </summary>
    private readonly ActiveUIViewTracker viewTracker;
    /// <summary>
    /// The document active at construction. Every later view refresh and the CanExecute document
    /// test use it.
    /// </summary>
    private readonly UIDocument m_uiDocument;
    /// <summary>
    /// double.MaxValue marks "not measured yet", so the first ReCheckViewDiagonal always accepts
    /// the current diagonal.
    /// </summary>
    private double savedDiagonalLength = double.MaxValue;

    //Variables:
    private readonly TransientGraphicsDisplayOptions options;
    /// <summary>
    /// Lets each Add register lazily, and lets UnregisterServer do nothing when the server was
    /// never added.
    /// </summary>
    private bool isServerRegistered;
    /// <summary>
    /// Set by AddNewObject and cleared by RenderScene once the queue is drained.
    /// </summary>
    private bool m_IsNeedUpdateBuffer;
    /// <summary>
    /// Set by ReCheckViewDiagonal when the view size changes enough; RenderScene then rebuilds all
    /// cached buffers.
    /// </summary>
    private bool m_IsNeedRegenerateBuffer;
    /// <summary>
    /// Application mouse hook from MouseKeyHook. It is null unless tracking was started.
    /// </summary>
    private IKeyboardMouseEvents m_GlobalHook;

    // All BufferCache items
    private readonly Dictionary<string, BufferCacheItem> bufferCache = new();
    /// <summary>
    /// Items wait here until RenderScene generates their buffers, because GenerateBufferStorage is
    /// only called inside RenderScene. The same key may be queued twice; the later entry overwrites
    /// the earlier one in bufferCache.
    /// </summary>
    private readonly Queue<(string key, BufferCacheItem cacheItem)> itemQueue = new();

    #endregion private fields

    /// <summary>
    /// Each instance gets a fresh Guid, so two servers never share an id in the service's active
    /// list.
    /// </summary>
    public TransientGraphicsServer(
        UIApplication uiApp,
        ActiveUIViewTracker viewTracker,
        TransientGraphicsDisplayOptions? displayOptions = null)
    {
        m_guid = Guid.NewGuid();
        this.m_uiApp = uiApp;
        this.viewTracker = viewTracker;
        this.m_uiDocument = uiApp.ActiveUIDocument;

        // Without explicit options, a default TransientGraphicsDisplayOptions instance is used.
        this.options = displayOptions ?? new TransientGraphicsDisplayOptions(true);

        // The mouse hook and timer are created only here. UntrackMouseEvent and Dispose follow the
        // same flag, so both must agree on it.
        if (options.IsRelativeToView)
        {
            TrackingMouseEvent();
        }
    }

    /// <summary>
    /// Wires mouse-up and wheel events to start the timer. The view check then runs on the timer
    /// tick instead of inside the hook callback.
    /// </summary>
    private void TrackingMouseEvent()
    {
        // System.Windows.Forms.Timer raises Tick on the UI thread, about 600 ms after it is
        // started.
        _eventTimer = new Timer() { Interval = 600 };
        _eventTimer.Tick += EventTimer_Tick;
        m_GlobalHook = Hook.AppEvents();
        m_GlobalHook.MouseUp += M_GlobalHook_MouseUp;
        m_GlobalHook.MouseWheel += M_GlobalHook_MouseWheel;
    }

    /// <summary>
    /// Undoes TrackingMouseEvent. Failures are logged with Serilog, not thrown.
    /// </summary>
    private void UntrackMouseEvent()
    {
        try
        {
            m_GlobalHook.MouseUp -= M_GlobalHook_MouseUp;
            m_GlobalHook.MouseWheel -= M_GlobalHook_MouseWheel;
            m_GlobalHook.Dispose();
            m_GlobalHook = null;
        }
        catch (Exception e)
        {
            Log.Error(e, "Failed to untrack mouse event: {message}", e.Message);
        }
        // A separate try block, so a failure releasing the hook still lets the timer be stopped.
        try
        {
            _eventTimer.Stop();
            _eventTimer.Tick -= EventTimer_Tick;
            _eventTimer = null;
        }
        catch (Exception e)
        {
            Log.Error(e, "Failed to stop timer: {message}", e.Message);
        }

    }

    /// <summary>
    /// Only starts the timer. The diagonal check waits for the tick.
    /// </summary>
    private void M_GlobalHook_MouseWheel(object sender, MouseEventArgs e)
    {
        _eventTimer.Start();
    }

    private void M_GlobalHook_MouseUp(object sender, MouseEventArgs e)
    {
        _eventTimer.Start();
    }

    /// <summary>
    /// Stopping first makes each burst of mouse activity produce one check. Views are refreshed
    /// only when ReCheckViewDiagonal reports a change of more than 10%, and that refresh makes
    /// RenderScene regenerate the buffers.
    /// </summary>
    private void EventTimer_Tick(object sender, EventArgs e)
    {
        _eventTimer.Stop();
        if (ReCheckViewDiagonal())
        {
            m_uiDocument.UpdateAllOpenViews();
        }
    }

    /// <summary>
    /// Adding the server is not enough for Revit to draw it. The server's id must also be appended
    /// to the active server list of the multi-server service, and then views are refreshed.
    /// </summary>
    private void RegisterServer()
    {
        ExternalService service = ExternalServiceRegistry.GetService(
            ExternalServices.BuiltInExternalServices.DirectContext3DService);
        service.AddServer(this);
        // The DirectContext3D service is used as a MultiServerService, because only that type
        // exposes the active server list.
        var multiServerService = service as MultiServerService;
        var activeServers = multiServerService.GetActiveServerIds();
        activeServers.Add(GetServerId());
        multiServerService.SetActiveServers(activeServers);
        this.isServerRegistered = true;
        this.m_uiDocument.UpdateAllOpenViews();
    }

    /// <summary>
    /// Does nothing when the server was never registered or the service is not a
    /// MultiServerService. updateViews controls whether the removed graphics are cleared from
    /// screen at once.
    /// </summary>
    private void UnregisterServer(bool updateViews)
    {
        if (!isServerRegistered) return;
        var service = ExternalServiceRegistry.GetService(
            ExternalServices.BuiltInExternalServices.DirectContext3DService) as MultiServerService;
        if (service is null) return;
        service.RemoveServer(GetServerId());
        if (updateViews && m_uiDocument is not null) this.m_uiDocument.UpdateAllOpenViews();
        this.isServerRegistered = false;
    }

    #region Add

    /// <summary>
    /// Add target point
    /// </summary>
    /// <param name="point">The XYZ will be display</param>
    /// <param name="color">Color of point</param>
    /// <param name="size">Size of point</param>
    /// <param name="transform">Transform matric of point</param>
    /// <param name="objectKey">Key of this item</param>
    public void Add(
        XYZ point,
        ColorWithTransparency color,
        double? size,
        Transform transform = null,
        string objectKey = null,
        string groupName = null)
    {
        // The same lazy registration starts every Add method, so the first item added also
        // activates the server.
        if (!isServerRegistered) RegisterServer();

        // Key choice: a non-blank groupName gives "group#" plus a new 32-hex-digit Guid, so
        // grouped items never replace each other. Otherwise a non-blank objectKey is used as
        // given. Otherwise the key comes from the point rounded to two decimals, for example
        // (1.234, 5, 0) gives "1.23-5.00-0.00".
        var key = !string.IsNullOrWhiteSpace(groupName)
            ? (groupName + GroupSeparator + Guid.NewGuid().ToString("N"))
            :
            string.IsNullOrWhiteSpace(objectKey)
            ? GetKey(point)
            : objectKey;

        // The old item leaves the cache at once, and its replacement only appears after the next
        // RenderScene drains the queue.
        if (bufferCache.ContainsKey(key))
        {
            bufferCache.Remove(key);
        }

        //Constructor by default value
        var realColor = color ?? options.PointColorWithTransparency;

        // A null color or size falls back to the point defaults in the options.
        var bufferCacheItem = new PointBufferCacheItem(
            point,
            realColor,
            size ?? options.PointSize,
            transform);
        AddNewObject(key, bufferCacheItem);
    }

    /// <summary>
    /// Same keying and defaults as the point Add, but builds a CubePointBufferCacheItem. Its
    /// default key equals a plain point's key, so the two replace each other at the same location.
    /// </summary>
    public void AddCubePoint(
        XYZ point,
        ColorWithTransparency color,
        double? size,
        Transform transform = null,
        string objectKey = null,
        string groupName = null)
    {
        if (!isServerRegistered) RegisterServer();

        var key = !string.IsNullOrWhiteSpace(groupName)
            ? (groupName + GroupSeparator + Guid.NewGuid().ToString("N"))
            :
            string.IsNullOrWhiteSpace(objectKey)
            ? GetKey(point)
            : objectKey;

        if (bufferCache.ContainsKey(key))
        {
            bufferCache.Remove(key);
        }

        //Constructor by default value
        var realColor = color ?? options.PointColorWithTransparency;

        var bufferCacheItem = new CubePointBufferCacheItem(
            point,
            realColor,
            size ?? options.PointSize,
            transform);
        AddNewObject(key, bufferCacheItem);
    }

    /// <summary>
    /// Add the target curve
    /// </summary>
    /// <param name="curve">The curve will be display</param>
    /// <param name="color">Color of curve</param>
    /// <param name="size">(Not use right now )can not display</param>
    /// <param name="transform">Transform matrix of curve</param>
    /// <param name="objectKey">Key of this item</param>
    public void Add(
        Curve curve,
        ColorWithTransparency color,
        double? size,
        Transform transform = null,
        string objectKey = null,
        string groupName = null)
    {
        // Curve keys come from length, start, mid and end points. Size falls back to the options'
        // LineThickness.
        if (!isServerRegistered) RegisterServer();

        var key = !string.IsNullOrWhiteSpace(groupName)
            ? (groupName + GroupSeparator + Guid.NewGuid().ToString("N"))
            :
            string.IsNullOrWhiteSpace(objectKey)
            ? GetKey(curve)
            : objectKey;

        if (bufferCache.ContainsKey(key))
        {
            bufferCache.Remove(key);
        }

        //Constructor by default value
        var realColor = color ?? options.CurveColorWithTransparency;

        var bufferCacheItem = new CurveBufferCacheItem(
            curve,
            realColor,
            size ?? options.LineThickness,
            transform);
        AddNewObject(key, bufferCacheItem);
    }

    /// <summary>
    /// Arrows always use the curve color and line thickness from the options. No color or size can
    /// be passed.
    /// </summary>
    public void AddArrow(
        Curve curve,
        Transform? transform = null,
        string objectKey = null,
        string groupName = null)
    {
        if (!isServerRegistered) RegisterServer();

        // A non-null transform is baked into the curve here, unless it is the very
        // Transform.Identity object. The key and the item then both use the transformed geometry,
        // and the item gets no transform of its own.
        if (transform is not null && !ReferenceEquals(transform, Transform.Identity))
        {
            curve = curve.CreateTransformed(transform);
        }

        // The "ARROW" prefix keeps an arrow from replacing a plain curve with the same geometry.
        // It also means Remove(Curve) does not match arrows.
        var key = !string.IsNullOrWhiteSpace(groupName)
            ? (groupName + GroupSeparator + Guid.NewGuid().ToString("N"))
            : string.IsNullOrWhiteSpace(objectKey)
            ? "ARROW" + GetKey(curve)
            : objectKey;

        if (bufferCache.ContainsKey(key))
        {
            bufferCache.Remove(key);
        }

        var bufferCacheItem = new ArrowBufferCacheItem(
            curve,
            options.CurveColorWithTransparency,
            options.LineThickness);
        AddNewObject(key, bufferCacheItem);
    }

    /// <summary>
    /// Places an axis slider at origin along normalizedDirection. Color and size default to the
    /// point settings.
    /// </summary>
    public void AddAxisSlider(
        XYZ origin,
        XYZ normalizedDirection,
        bool isOneSideArrow,
        ColorWithTransparency? color = null,
        Transform? transform = null,
        double? size = null,
        string? objectKey = null,
        string? groupName = null)
    {
        if (!isServerRegistered) RegisterServer();

        // OfPoint applies the full transform to the origin, while OfVector applies only rotation
        // and scale to the direction. The transform is not passed on to the item.
        if (transform is not null && !ReferenceEquals(transform, Transform.Identity))
        {
            origin = transform.OfPoint(origin);
            normalizedDirection = transform.OfVector(normalizedDirection);
        }

        // The "AXIS" prefix keeps the key apart from a point's key at the same origin.
        var key = !string.IsNullOrWhiteSpace(groupName)
            ? (groupName + GroupSeparator + Guid.NewGuid().ToString("N"))
            : string.IsNullOrWhiteSpace(objectKey)
            ? "AXIS" + GetKey(origin)
            : objectKey;

        if (bufferCache.ContainsKey(key))
        {
            bufferCache.Remove(key);
        }

        //Constructor by default value
        var realColor = color ?? options.PointColorWithTransparency;

        var bufferCacheItem = new AxisSliderBufferCacheItem(
            origin,
            normalizedDirection,
            realColor,
            size ?? options.PointSize,
            isOneSideArrow);
        AddNewObject(key, bufferCacheItem);
    }

    /// <summary>
    /// Edge keys prefer the edge reference's stable representation. Color and size fall back to the
    /// curve settings.
    /// </summary>
    public void Add(
        Edge edge,
        ColorWithTransparency color,
        double? size,
        Transform? transform = null,
        string objectKey = null,
        string groupName = null)
    {
        if (!isServerRegistered) RegisterServer();

        var key = !string.IsNullOrWhiteSpace(groupName)
            ? (groupName + GroupSeparator + Guid.NewGuid().ToString("N"))
            : string.IsNullOrWhiteSpace(objectKey)
            ? GetKey(edge)
            : objectKey;

        if (bufferCache.ContainsKey(key))
        {
            bufferCache.Remove(key);
        }

        //Constructor by default value
        var realColor = color ?? options.CurveColorWithTransparency;

        var bufferCacheItem = new EdgeBufferCacheItem(
            edge,
            realColor,
            size ?? options.LineThickness,
            transform);
        AddNewObject(key, bufferCacheItem);
    }

    /// <summary>
    /// Add the target element
    /// </summary>
    /// <param name="element">The element(not support curve) will be display</param>
    /// <param name="color">Color of element</param>
    /// <param name="transform">Transform matrix of element</param>
    /// <param name="objectKey">Key of this item</param>
    public void Add(
        Element element,
        ColorWithTransparency color,
        Transform transform = null,
        string objectKey = null,
        string groupName = null)
    {
        // Element keys are the element's UniqueId, so adding the same element again replaces its
        // previous display.
        if (!isServerRegistered) RegisterServer();

        var key = !string.IsNullOrWhiteSpace(groupName)
            ? (groupName + GroupSeparator + Guid.NewGuid().ToString("N"))
            :
            string.IsNullOrWhiteSpace(objectKey)
            ? GetKey(element)
            : objectKey;

        if (bufferCache.ContainsKey(key))
        {
            bufferCache.Remove(key);
        }

        //Constructor by default value
        var b = element is CurveElement;
        // Curve elements use curve color and LineThickness, and all other elements use element
        // color and twice LineThickness. For example, LineThickness 1 gives size 1 for a
        // CurveElement and 2 for a wall.
        var realColor = color ??
                        (b ? options.CurveColorWithTransparency : options.ElementColorWithTransparency);
        var size = b ? options.LineThickness : 2 * options.LineThickness;

        var bufferCacheItem = new ElementBufferCacheItem(
            element,
            realColor,
            size,
            transform);
        AddNewObject(key, bufferCacheItem);
    }

    /// <summary>
    /// Shared last step of every Add. It queues the item, flags the update, and refreshes views so
    /// Revit calls RenderScene.
    /// </summary>
    private void AddNewObject(string key, BufferCacheItem cacheItem)
    {
        // Runs before queueing, so RenderScene builds the new buffers with an up-to-date diagonal.
        ReCheckViewDiagonal();
        itemQueue.Enqueue((key, cacheItem));
        m_IsNeedUpdateBuffer = true;
        m_uiDocument.UpdateAllOpenViews();
    }

    /// <summary>
    /// Returns true and flags regeneration when the view diagonal is first measured, or when it
    /// differs from the saved one by more than 10%. It always returns false when display is not
    /// relative to the view or the tracker gives no length.
    /// </summary>
    private bool ReCheckViewDiagonal()
    {
        if (options.IsRelativeToView)
        {
            if (viewTracker.GetViewDiagonalLength() is { } viewDiagonalLength)
            {
                // Example: with 100 saved, 109 gives 0.09 and changes nothing, while 115 gives
                // 0.15, saves 115 and flags regeneration.
                if (savedDiagonalLength == double.MaxValue ||
                    (Math.Abs(viewDiagonalLength - savedDiagonalLength) / savedDiagonalLength) > 0.10)
                {
                    savedDiagonalLength = viewDiagonalLength;
                    m_IsNeedRegenerateBuffer = true;
                    return true;
                }
            }
        }
        return false;
    }
    #endregion Add

    #region Remove

    /// <summary>
    /// Remove target XYZ point information
    /// </summary>
    /// <param name="point">The point will be display(empty)</param>
    /// <returns>Success or not,Success will be true</returns>
    public bool Remove(XYZ point)
    {
        // Rebuilds only the default point key. Items stored under an objectKey, a group key, or
        // the ARROW or AXIS prefixes are not found this way.
        var key = GetKey(point);
        return Remove(key);
    }

    /// <summary>
    /// Remove target edge curve information
    /// </summary>
    /// <param name="curve">The curve will be display(empty)</param>
    /// <returns>Success or not,Success will be true</returns>
    public bool Remove(Curve curve)
    {
        // Matches only curves added without objectKey or groupName. The reversed curve gives a
        // different key.
        var key = GetKey(curve);
        return Remove(key);
    }

    /// <summary>
    /// Remove target edge element information
    /// </summary>
    /// <param name="element">The element will be display(empty)</param>
    /// <returns>Success or not,Success will be true</returns>
    public bool Remove(Element element)
    {
        // Works for any element added without objectKey or groupName, since the key is its
        // UniqueId.
        var key = GetKey(element);
        return Remove(key);
    }

    /// <summary>
    /// Remove target key information
    /// </summary>
    /// <param name="key">Key of This item</param>
    /// <returns>Success or not,Success will be true</returns>
    public bool Remove(string key)
    {
        // The queue is rebuilt without the key, because an item added since the last render is not
        // yet in bufferCache and must not appear later.
        var pending = itemQueue.Where(x => x.key != key).ToArray();
        var removedPending = pending.Length != itemQueue.Count;
        itemQueue.Clear();
        foreach (var pendingItem in pending) itemQueue.Enqueue(pendingItem);
        // The non-short-circuit `|` reports success if the key was found in either place.
        if (bufferCache.Remove(key) | removedPending)
        {
            ReCheckViewDiagonal();
            if (bufferCache.Count > 0)
            {
                // The outline is rebuilt from the remaining cached items, because it can only
                // grow, never shrink.
                m_outline = CombineOutlines(bufferCache.Values.Select(x => x.Outline));
            }
            this.m_uiDocument.UpdateAllOpenViews();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Matches keys built by the groupName branch of the Add methods. For example, "walls" removes
    /// every key starting with "walls#".
    /// </summary>
    public bool RemoveGroup(string groupName)
    {
        // Including the separator keeps group "a" from also removing keys of group "ab".
        groupName += GroupSeparator;
        var result = false;
        foreach (var key in bufferCache.Keys.ToArray())
        {
            if (key.StartsWith(groupName))
            {
                bufferCache.Remove(key);
                result = true;
            }
        }
        if (result)
        {
            ReCheckViewDiagonal();
            if (bufferCache.Count > 0)
            {
                m_outline = CombineOutlines(bufferCache.Values.Select(x => x.Outline));
            }
            this.m_uiDocument.UpdateAllOpenViews();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Clear all information
    /// </summary>
    public void Clear()
    {
        // Empties both stores and refreshes views. The server stays registered, so later Adds need
        // no new registration.
        bufferCache.Clear();
        itemQueue.Clear();
        this.m_uiDocument.UpdateAllOpenViews();
    }
    #endregion Remove

    #region Utils

    /// <summary>
    /// Takes the component-wise minimum and maximum over all outlines. For example, (0,0,0)-(1,1,1)
    /// and (2,-1,0)-(3,0,5) give (0,-1,0)-(3,1,5).
    /// </summary>
    private Outline? CombineOutlines(IEnumerable<Outline> outlines)
    {
        var minX = double.MaxValue;
        var minY = double.MaxValue;
        var minZ = double.MaxValue;
        var maxX = double.MinValue;
        var maxY = double.MinValue;
        var maxZ = double.MinValue;

        foreach (var outline in outlines)
        {
            if (minX > outline.MinimumPoint.X)
            {
                minX = outline.MinimumPoint.X;
            }
            if (minY > outline.MinimumPoint.Y)
            {
                minY = outline.MinimumPoint.Y;
            }
            if (minZ > outline.MinimumPoint.Z)
            {
                minZ = outline.MinimumPoint.Z;
            }

            if (maxX < outline.MaximumPoint.X)
            {
                maxX = outline.MaximumPoint.X;
            }
            if (maxY < outline.MaximumPoint.Y)
            {
                maxY = outline.MaximumPoint.Y;
            }
            if (maxZ < outline.MaximumPoint.Z)
            {
                maxZ = outline.MaximumPoint.Z;
            }
        }
        // With no outlines, the result runs from double.MaxValue to double.MinValue. The callers
        // only pass a non-empty cache.
        return new(new(minX, minY, minZ), new(maxX, maxY, maxZ));
    }

    /// <summary>
    /// Rounds each coordinate to two decimals, so points closer than that rounding step share a key
    /// and replace each other. ToString uses the current culture's decimal separator.
    /// </summary>
    private string GetKey(XYZ point)
    {
        const string horder = "0.00";
        return $"{point.X.ToString(horder)}-{point.Y.ToString(horder)}-{point.Z.ToString(horder)}";
    }

    private string GetKey(Edge edge)
    {
        // A non-blank stable reference string is unique to the edge in this document, so it is
        // preferred over geometry.
        if (edge.Reference?.ConvertToStableRepresentation(m_uiDocument.Document) is
            { } key &&
            !string.IsNullOrWhiteSpace(key))
        {
            return key;
        }
        else
        {
            const string horder = "0.00";
            // The curve from AsCurve is disposed when the method returns, since only its numbers
            // go into the key.
            using var curve = edge.AsCurve();
            return curve.Length.ToString(horder)
                + $"|{curve.GetEndPoint(0).X.ToString(horder)}-{curve.GetEndPoint(0).Y.ToString(horder)}-{curve.GetEndPoint(0).Z.ToString(horder)}"
                + $"|{curve.Evaluate(0.5, true).X.ToString(horder)}-{curve.Evaluate(0.5, true).Y.ToString(horder)}-{curve.Evaluate(0.5, true).Z.ToString(horder)}"
                + $"|{curve.GetEndPoint(1).X.ToString(horder)}-{curve.GetEndPoint(1).Y.ToString(horder)}-{curve.GetEndPoint(1).Z.ToString(horder)}";
        }


    }

    /// <summary>
    /// Example: a line from (0,0,0) to (10,0,0) gives
    /// "10.00|0.00-0.00-0.00|5.00-0.00-0.00|10.00-0.00-0.00". The middle part is the normalized
    /// midpoint.
    /// </summary>
    private string GetKey(Curve curve)
    {
        const string horder = "0.00";
        return curve.Length.ToString(horder)
            + $"|{curve.GetEndPoint(0).X.ToString(horder)}-{curve.GetEndPoint(0).Y.ToString(horder)}-{curve.GetEndPoint(0).Z.ToString(horder)}"
            + $"|{curve.Evaluate(0.5, true).X.ToString(horder)}-{curve.Evaluate(0.5, true).Y.ToString(horder)}-{curve.Evaluate(0.5, true).Z.ToString(horder)}"
            + $"|{curve.GetEndPoint(1).X.ToString(horder)}-{curve.GetEndPoint(1).Y.ToString(horder)}-{curve.GetEndPoint(1).Z.ToString(horder)}";
    }

    /// <summary>
    /// UniqueId stays the same for an element within its document, so the same element always maps
    /// to the same key.
    /// </summary>
    private string GetKey(Element element)
    {
        return element.UniqueId;
    }

    #endregion Utils

    #region IDirectContext3DServer implement

    //
    // 摘要:
    //     Retrieves the identifier of this external server instance.
    //
    // 返回结果:
    //     The identifier of the external server.
    public Guid GetServerId()
    {
        // The per-instance id from the constructor, used for both activation and RemoveServer.
        return m_guid;
    }

    //
    // 摘要:
    //     Retrieves the identifier of the vendor which created this server.
    //
    // 返回结果:
    //     The identifier of the vendor.
    public string GetVendorId()
    {
        return "ELMEREL";
    }

    //
    // 摘要:
    //     Retrieves the service identifier which this server supports.
    //
    // 返回结果:
    //     The service identifier.
    public ExternalServiceId GetServiceId()
    {
        return ExternalServices.BuiltInExternalServices.DirectContext3DService;
    }

    //
    // 摘要:
    //     Retrieves the name of this server.
    //
    // 返回结果:
    //     The name of this server.
    public string GetName()
    {
        return "Revit Transient Graphics Server";
    }

    //
    // 摘要:
    //     Retrieves the description of this server.
    //
    // 返回结果:
    //     The description of this server.
    public string GetDescription()
    {
        return "Transient graphics for Revit.";
    }

    //
    // 摘要:
    //     Retrieves the identifier which could only be used by certain applications (internal
    //     only).
    //
    // 返回结果:
    //     The identifier string.
    public string GetApplicationId()
    {
        return "";
    }

    //
    // 摘要:
    //     Retrieves the source identifier which is used to categorize the client application
    //     or customer.
    //
    // 返回结果:
    //     The source identifier.
    public string GetSourceId()
    {
        return "";
    }

    //
    // 摘要:
    //     Whether this server is currently using handles or not.
    //
    // 返回结果:
    //     True if handles are currently being used and false otherwise.
    public bool UsesHandles()
    {
        return false;
    }

    //
    // 摘要:
    //     Determines if this server can be asked to draw for a given view.
    //
    // 参数:
    //   view:
    //     The view which could be draw on.
    //
    // 返回结果:
    //     True if buffers are pending, items are cached, or the view belongs to the
    //     tracked document.
    public bool CanExecute(View view)
    {
        //如果是更改了内容，或者更换文档，就更新视图
        return this.m_IsNeedUpdateBuffer ||
        //缓存集合里有东西
        bufferCache.Count > 0 ||
        //更换文档
        this.m_uiDocument.Document.Equals(((Element)view).Document);
    }

    //
    // 摘要:
    //     Return a bounding box of this server for the given view.
    //
    // 参数:
    //   view:
    //     The target view.
    //
    // 返回结果:
    //     The combined outline of the cached items, or null if none has been built.
    public Outline? GetBoundingBox(View view)
    {
        // Can be null until RenderScene stores its first item.
        return m_outline;
    }

    //
    // 摘要:
    //     Determines if the draw methods of this server will be called during the opaque
    //     rendering pass or during the transparent rendering pass (or both).  If this function
    //     returns true, the transparency flag supplied to this server's draw methods is
    //     only true during the transparent pass, and will be false during the opaque
    //     pass.  If this function returns false the transparency flag will always be false.
    //
    // 参数:
    //   view:
    //     The view.
    //
    // 返回结果:
    //     Always true; drawing happens in the transparent pass.
    public bool UseInTransparentPass(View view)
    {
        // Revit therefore calls RenderScene for both passes. RenderScene processes the buffers in
        // whichever call comes first and draws only in the transparent one.
        return true;
    }

    //
    // 摘要:
    //     Renders the scene. Invokes the methods of IDirectContext3DServer to set cameras,
    //     draw graphics, and set states.
    //
    // 参数:
    //   view:
    //     The view to draw in.
    //
    //   displayStyle:
    //     The current display style.
    public void RenderScene(View view, DisplayStyle displayStyle)
    {
        // Every exception is swallowed, so a failing item never breaks Revit's rendering.
        try
        {
            // Runs before the queue is drained. It rebuilds every already cached item at the saved
            // diagonal after the view size changed.
            if (m_IsNeedRegenerateBuffer)
            {
                foreach (var bufferCacheItem in bufferCache.Values)
                {
                    bufferCacheItem.GenerateBufferStorage(savedDiagonalLength);
                }
                m_IsNeedRegenerateBuffer = false;
            }
            if (m_IsNeedUpdateBuffer)
            {
                // Without view-relative display, null is passed, so item size does not depend on
                // the view.
                var diagonalLength = options.IsRelativeToView
    ? savedDiagonalLength
    : (double?)null;
                while (itemQueue.Count > 0)
                {
                    // Items are dequeued before generation, so an item that throws is dropped, not
                    // retried.
                    var item = itemQueue.Dequeue();
                    try
                    {
                        item.cacheItem.GenerateBufferStorage(diagonalLength);

                        // A later queue entry with the same key replaces the earlier one.
                        if (bufferCache.ContainsKey(item.key))
                        {
                            bufferCache[item.key] = item.cacheItem;
                        }
                        else
                        {
                            bufferCache.Add(item.key, item.cacheItem);
                        }

                        // The first outline is copied rather than reused, so later AddPoint calls
                        // do not change the item's own outline.
                        if (m_outline is null)
                        {
                            m_outline = new(item.cacheItem.Outline);
                        }
                        else
                        {
                            m_outline.AddPoint(item.cacheItem.Outline.MinimumPoint);
                            m_outline.AddPoint(item.cacheItem.Outline.MaximumPoint);
                        }

                    }
                    catch (Exception)
                    {
                        // The failed item never reaches bufferCache and is not added to the
                        // outline.
                        continue;
                    }

                }
                m_IsNeedUpdateBuffer = false;
            }

            // Pending work above still runs when nothing is cached, but there is nothing to draw.
            if (bufferCache.Count <= 0)
            {
                return;
            }

            // All drawing happens in the transparent pass only, matching UseInTransparentPass.
            if (DrawContext.IsTransparentPass() is false)
            {
                return;
            }

            // Items whose buffer generation produced no storages are skipped.
            foreach (var bufferCacheItem in bufferCache.Values)
            {
                if (bufferCacheItem.BufferStorages is null ||
            bufferCacheItem.BufferStorages.Length <= 0)
                {
                    continue;
                }

                foreach (var bufferStorageForTransparentPass in bufferCacheItem.BufferStorages)
                {
                    var bufferStorage = bufferStorageForTransparentPass;

                    // Every storage is drawn as a triangle list starting at primitive 0, so
                    // line-like items must also be given as triangles in their buffers.
                    DrawContext.FlushBuffer(
                        bufferStorage.VertexBuffer,
                        bufferStorage.VertexBufferCount,
                        bufferStorage.IndexBuffer,
                        bufferStorage.IndexBufferCount,
                        bufferStorage.VertexFormat,
                        bufferStorage.EffectInstance,
                        PrimitiveType.TriangleList,
                        0,
                        bufferStorage.PrimitiveCount);
                }
            }
        }
        catch (Exception)
        {

        }
    }

    public void Dispose()
    {
        // Untracking happens only when tracking was started, so the null hook and timer of a
        // non-relative server are never touched.
        if (options.IsRelativeToView)
        {
            try
            {
                UntrackMouseEvent();
            }
            catch (Exception)
            {
            }
        }

        // Views are refreshed so the graphics disappear as soon as the server is removed.
        UnregisterServer(true);

        bufferCache.Clear();
    }



    #endregion IDirectContext3DServer implement

    /// <summary>
    /// Null only when no active UI document was available at construction.
    /// </summary>
    public Document? Document => m_uiDocument is null
                    ? null
                    : m_uiDocument.Document;

    /// <summary>
    /// Pairs a mesh with the single color used for all its vertices in ProcessFaces.
    /// </summary>
    internal class MeshInfo
    {
        public Mesh Mesh;
        public ColorWithTransparency ColorWithTransparency;

        public MeshInfo(Mesh mesh, ColorWithTransparency color)
        {
            Mesh = mesh;
            ColorWithTransparency = color;
        }
    }

    /// <summary>
    /// One GPU-ready batch of triangles: vertex and index buffers, their counts, and the format and
    /// effect FlushBuffer needs.
    /// </summary>
    internal class RenderingPassBufferStorage
    {
        public RenderingPassBufferStorage() { }

        public VertexFormatBits FormatBits { get; set; }

        public int PrimitiveCount { get; set; }

        public int VertexBufferCount { get; set; }

        public int IndexBufferCount { get; set; }

        public VertexBuffer VertexBuffer { get; set; }

        public IndexBuffer IndexBuffer { get; set; }

        public VertexFormat VertexFormat { get; set; }

        public EffectInstance EffectInstance { get; set; }

        /// <summary>
        /// Builds one storage per group from GroupMeshes. All meshes in a group share one vertex
        /// buffer and one index buffer. An empty array gives an empty sequence.
        /// </summary>
        public static IEnumerable<RenderingPassBufferStorage> ProcessFaces(MeshInfo[] meshInfos)
        {
            if (meshInfos.Length == 0)
            {
                return Enumerable.Empty<RenderingPassBufferStorage>();
            }

            // Splitting first keeps each storage's vertex and triangle counts within the limits
            // checked in GroupMeshes.
            var meshGroups = GroupMeshes(meshInfos);

            var result = new List<RenderingPassBufferStorage>();

            foreach (var meshInfoGroup in meshGroups)
            {
                var output = new RenderingPassBufferStorage();
                var verticesDivisions = new List<int>();

                output.FormatBits = VertexFormatBits.PositionColored;
                // The counts are summed over the whole group, because its meshes are packed into
                // one buffer.
                output.VertexBufferCount = meshInfoGroup.Sum(x => x.Mesh.Vertices.Count);
                output.PrimitiveCount = meshInfoGroup.Sum(x => x.Mesh.NumTriangles);

                // The buffer size is counted in floats: the per-vertex float size times the number
                // of vertices.
                var vertexSizeInFloats = VertexPositionColored.GetSizeInFloats() * output.VertexBufferCount;
                // verticesDivisions holds each mesh's first vertex offset. For meshes of 4 and 6
                // vertices it becomes [0, 4, 10].
                verticesDivisions.Add(0); // Record the begin positions
                output.VertexBuffer = new VertexBuffer(vertexSizeInFloats);
                // Buffers must be mapped before streaming data into them and unmapped before they
                // can be drawn.
                output.VertexBuffer.Map(vertexSizeInFloats);
                var vertexStreamPositionColored
                         = output.VertexBuffer.GetVertexStreamPositionColored();

                foreach (var meshInfo in meshInfoGroup)
                {
                    var mesh = meshInfo.Mesh;
                    foreach (var tri in mesh.Vertices)
                    {
                        vertexStreamPositionColored.AddVertex(
                            new VertexPositionColored(tri, meshInfo.ColorWithTransparency));
                    }
                    // Each new offset is the previous one plus this mesh's vertex count, which the
                    // index loop below relies on.
                    verticesDivisions.Add(verticesDivisions.Last() + mesh.Vertices.Count); // Record the next begin position
                }

                // Vertices are written in the same mesh order used for the index loop, so the
                // offsets line up.
                output.VertexBuffer.Unmap();

                var origMeshIndex = 0;
                // Each triangle takes the index size from IndexTriangle.GetSizeInShortInts, so the
                // index count is PrimitiveCount times that size.
                output.IndexBufferCount = output.PrimitiveCount * IndexTriangle.GetSizeInShortInts();
                var indexBufferSize = output.IndexBufferCount;
                output.IndexBuffer = new IndexBuffer(indexBufferSize);
                output.IndexBuffer.Map(indexBufferSize);
                var indexStreamPositionColored
                         = output.IndexBuffer.GetIndexStreamTriangle();

                foreach (var meshInfo in meshInfoGroup)
                {
                    // Assign a grouped number from the current original mesh vertex id
                    var mesh = meshInfo.Mesh;
                    // origMeshIndex walks meshes in the vertex-writing order. For the second of
                    // meshes with 4 and 6 vertices, the shift is 4.
                    int shiftedId = verticesDivisions[origMeshIndex];

                    for (int i = 0; i < mesh.NumTriangles; ++i)
                    {
                        var origTriangle = mesh.get_Triangle(i);

                        // Mesh-local triangle indices are shifted into the shared vertex buffer.
                        // Local index 2 of the second mesh becomes 6.
                        indexStreamPositionColored.AddTriangle(new IndexTriangle(
                            (int)(shiftedId + origTriangle.get_Index(0)),
                            (int)(shiftedId + origTriangle.get_Index(1)),
                            (int)(shiftedId + origTriangle.get_Index(2))));
                    }

                    ++origMeshIndex;
                }
                output.IndexBuffer.Unmap();

                // Both the format and the effect use PositionColored, matching the colored
                // vertices written above.
                output.VertexFormat = new VertexFormat(output.FormatBits);
                output.EffectInstance = new EffectInstance(output.FormatBits);

                result.Add(output);
            }

            return result;
        }

        /// <summary>
        /// Packs meshes in order into consecutive groups. A new group starts when the running
        /// vertex or triangle total would pass the limits. A single mesh over a limit still forms
        /// its own group.
        /// </summary>
        private static List<List<MeshInfo>> GroupMeshes(MeshInfo[] meshes)
        {
            // maxIndices is compared with triangle counts.
            const int maxVertices = 65308;
            const int maxIndices = 68872;

            var vertexCount = 0;
            var primitiveCount = 0;
            var result = new List<List<MeshInfo>>();
            var innerList = new List<MeshInfo>();
            foreach (var mesh in meshes)
            {
                vertexCount += mesh.Mesh.Vertices.Count;
                primitiveCount += mesh.Mesh.NumTriangles;
                // Example: meshes with 40000, 30000 and 20000 vertices give groups [first] and
                // [second, third], because 70000 passes the vertex limit and 50000 does not.
                if (vertexCount > maxVertices || primitiveCount > maxIndices)
                {
                    // With an empty group, the oversized mesh falls through and is added, so it is
                    // never lost.
                    if (innerList.Count > 0)
                    {
                        result.Add(innerList);
                        innerList = new() { mesh };
                        vertexCount = mesh.Mesh.Vertices.Count;
                        primitiveCount = mesh.Mesh.NumTriangles;
                        continue;
                    }
                }
                // Meshes that fit join the current group.
                innerList.Add(mesh);
            }

            if (innerList.Count > 0)
            {
                result.Add(innerList);
            }

            return result;
        }
    }
}
