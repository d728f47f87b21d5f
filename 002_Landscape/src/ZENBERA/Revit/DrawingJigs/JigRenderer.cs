/*
 * Draws a set of Revit curves as temporary line graphics in open views through the DirectContext3D
 * service. Curves arrive through the observable Curves collection, through SetNewCurves, or
 * through QueueNewCurves, which waits for Revit's Idling event. Each of these paths queues curves
 * in itemQueue, raises m_IsNeedUpdateBuffer and asks Revit to redraw. During the redraw Revit
 * calls CanExecute, GetBoundingBox and RenderScene, and RenderScene turns queued curves into
 * cached vertex and index buffers before flushing the cached buffers as line lists. Construction
 * registers and activates the server, and Dispose removes it and clears the cache.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;

using Autodesk.Revit.DB.DirectContext3D;
using Autodesk.Revit.DB.ExternalService;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Timer = System.Windows.Forms.Timer;
using Serilog;
using Autodesk.Revit.UI.Events;

namespace ZENBERA.Revit.DrawingJigs
{
    internal class JigRenderer : IDirectContext3DServer, IDisposable
    {
        /// <summary>
        /// Union of the outlines in bufferCache, returned from GetBoundingBox; it is recomputed
        /// only when RemoveObject drops a curve.
        /// </summary>
        private Outline m_outline;
        private ObservableCollection<Curve> _curves = [];

        public ObservableCollection<Curve> Curves => _curves;

        /// <summary>
        /// Bounding outline and GPU buffers for each curve, keyed by the curve instance; entries
        /// are added only inside RenderScene, where the queue is drained.
        /// </summary>
        private readonly Dictionary<Curve, (Outline, RenderingPassBufferStorage)> bufferCache = [];
        private Queue<Curve> itemQueue = [];
        /// <summary>
        /// Latest set handed to QueueNewCurves that still waits for Idling; null means no Idling
        /// handler is attached.
        /// </summary>
        private IEnumerable<Curve>? queuing_curves;
        /// <summary>
        /// True while SetNewCurves edits Curves itself, so Curves_CollectionChanged does not queue
        /// the same curves a second time.
        /// </summary>
        private bool m_IsManualSetCurve = false;
        private UIApplication m_uiApp;
        #region Properties

        /// <summary>
        /// Server ID
        /// </summary>
        private Guid m_guid;

        /// <summary>
        /// UIDocument
        /// </summary>
        private UIDocument m_uiDocument;

        /// <summary>
        /// Document
        /// </summary>
        public Document Document => m_uiDocument?.Document;

        /// <summary>
        /// GPU data for one tessellated curve: one colored vertex per tessellation point and one
        /// line primitive per consecutive pair of points.
        /// </summary>
        private class RenderingPassBufferStorage
        {

            public VertexFormatBits FormatBits { get; set; }
            public int PrimitiveCount { get; set; }
            public int VertexBufferCount { get; set; }
            public int IndexBufferCount { get; set; }
            public VertexBuffer VertexBuffer { get; set; }
            public IndexBuffer IndexBuffer { get; set; }
            public VertexFormat VertexFormat { get; set; }
            public EffectInstance EffectInstance { get; set; }

            /// <summary>
            /// Example: a tessellation of 5 points gives 4 primitives, a vertex buffer of 5 times
            /// the per-vertex float size, and 4 * IndexLine.GetSizeInShortInts() shorts of index
            /// data holding the lines (0,1), (1,2), (2,3) and (3,4). Each buffer is mapped before
            /// its stream is written and unmapped afterwards, because a buffer must be unmapped
            /// before it is flushed.
            /// </summary>
            public static RenderingPassBufferStorage ProcessCurve(Curve curve, ColorWithTransparency color)
            {

                var buffer = new RenderingPassBufferStorage();
                var points = curve.Tessellate();
                buffer.VertexBufferCount = points.Count;
                buffer.PrimitiveCount = points.Count - 1;
                buffer.FormatBits = VertexFormatBits.PositionColored;


                int vertexBufferSize = VertexPositionColored.GetSizeInFloats() * buffer.VertexBufferCount;
                buffer.VertexBuffer = new(vertexBufferSize);
                buffer.VertexBuffer.Map((vertexBufferSize));
                VertexStreamPositionColored vertexStream = buffer.VertexBuffer.GetVertexStreamPositionColored();
                foreach (var item in points)
                {
                    vertexStream.AddVertex(new VertexPositionColored(item, color));
                }
                buffer.VertexBuffer.Unmap();

                buffer.IndexBufferCount = buffer.PrimitiveCount * IndexLine.GetSizeInShortInts();
                int indexSize = buffer.IndexBufferCount;
                buffer.IndexBuffer = new(indexSize);
                buffer.IndexBuffer.Map(indexSize);

                var indexStream = buffer.IndexBuffer.GetIndexStreamLine();
                for (int i = 1; i < points.Count; i++)
                {
                    indexStream.AddLine(new IndexLine(i - 1, i));
                }
                buffer.IndexBuffer.Unmap();

                buffer.VertexFormat = new VertexFormat(buffer.FormatBits);
                buffer.EffectInstance = new EffectInstance(buffer.FormatBits);

                return buffer;
            }
        }


        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="uiApp">UI Revit Application</param>
        public JigRenderer(UIApplication uiApp)
        {
            Init(uiApp);
        }

        public JigRenderer(UIApplication uiApp, DrawingJigDisplayOptions options)
        {
            Init(uiApp, options);
        }
        /// <summary>
        /// Shared by both constructors; a null options argument falls back to a default
        /// DrawingJigDisplayOptions, whose curve color every buffer uses.
        /// </summary>
        private void Init(UIApplication uiApp, DrawingJigDisplayOptions options = null)
        {
            // init properties
            m_uiApp = uiApp;
            m_guid = System.Guid.NewGuid();
            m_uiDocument = uiApp.ActiveUIDocument;
            this.options = options ?? new();

            Curves.CollectionChanged += Curves_CollectionChanged;

            // Регистрация сервера
            RegisterServer();
        }

        /// <summary>
        /// Keeps the buffer cache in step with edits made to Curves from outside: removed curves
        /// lose their buffers and shrink m_outline, and new curves not yet cached are queued. All
        /// open views are then refreshed so that RenderScene runs and builds the queued buffers.
        /// </summary>
        private void Curves_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (m_IsManualSetCurve) return;

            if (e.OldItems is not null)
            {
                foreach (Curve item in e.OldItems)
                {
                    RemoveObject(item);
                }
            }
            if (e.NewItems is not null)
            {
                foreach (Curve item in e.NewItems)
                {
                    if (!bufferCache.ContainsKey(item))
                        itemQueue.Enqueue(item);
                }
            }
            m_IsNeedUpdateBuffer = true;
            m_uiDocument.UpdateAllOpenViews();
        }

        /// <summary>
        /// Only the first call while nothing is pending subscribes to Idling; later calls just
        /// replace the pending set. So if A and then B are queued before Idling fires, the handler
        /// runs once and only B is shown.
        /// </summary>
        public void QueueNewCurves(IEnumerable<Curve> curves) 
        {
            bool shouldSubscribeTolIdling = queuing_curves is null;
            this.queuing_curves = curves;
            if (shouldSubscribeTolIdling)
                m_uiApp.Idling += M_uiApp_Idling; // Подписка на событие Idling
        }
        /// <summary>
        /// Unsubscribes first so the handler runs once per queued set; clearing queuing_curves
        /// afterwards lets the next QueueNewCurves subscribe again.
        /// </summary>
        private void M_uiApp_Idling(object? sender, Autodesk.Revit.UI.Events.IdlingEventArgs e)
        {
            m_uiApp.Idling -= M_uiApp_Idling; // Отписка от события Idling

            // Вызов основного кода
            SetNewCurves(queuing_curves);
            queuing_curves = null;
        }

        /// <summary>
        /// Replaces every displayed curve: the queue, cache and Curves are emptied, null entries
        /// are dropped, and the rest are added to Curves and queued directly. An exception in the
        /// body is caught without action, yet the finally block still flags a buffer update, lifts
        /// the manual flag and redraws.
        /// </summary>
        public void SetNewCurves(IEnumerable<Curve> curves)
        {
            try
            {
                // Set before Curves is touched, so the CollectionChanged events raised by Clear
                // and Add are ignored.
                m_IsManualSetCurve = true;
                itemQueue.Clear();
                bufferCache.Clear();
                Curves.Clear();

                var cutItems = curves
                    .Where(x => x != null)
                    .ToArray();

                if (cutItems.Length != 0)
                {
                    foreach (var item in cutItems)
                    {
                        Curves.Add(item);
                        itemQueue.Enqueue(item);
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                m_IsNeedUpdateBuffer = true;
                m_IsManualSetCurve = false;
                m_uiDocument.UpdateAllOpenViews();
            }
        }

        /// <summary>
        /// Wraps one curve in a one-item set; a null curve is filtered out, which leaves nothing
        /// drawn.
        /// </summary>
        public void SetNewCurve(Curve curve) => SetNewCurves([curve]);


        /// <summary>
        /// Регистрация сервера
        /// </summary>
        private void RegisterServer()
        {
            // AddServer alone only registers the server. Revit calls it only once its id is in the
            // active server list, so the current list is extended rather than replaced, which
            // keeps other active servers running.
            ExternalService service = ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.DirectContext3DService);
            service.AddServer(this);

            MultiServerService msService = service as MultiServerService;
            IList<Guid> serverIds = msService.GetActiveServerIds();
            serverIds.Add(GetServerId());
            msService.SetActiveServers(serverIds);
            isServerRegistered = true;
            m_uiDocument.UpdateAllOpenViews();
        }


        #region IDirectContext3DServer implementation + Dispose

        /// <summary>
        /// Unregister External Server
        /// </summary>
        /// <param name="updateViews">Should the view be updated (remove graphics)</param>
        private void UnregisterServer(bool updateViews)
        {
            if (!isServerRegistered)
                return;

            Autodesk.Revit.DB.ExternalService.ExternalService service = ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.DirectContext3DService);
            if (service is not MultiServerService msService)
                return;

            msService.RemoveServer(GetServerId());

            if (updateViews && m_uiDocument is not null)
            {
                m_uiDocument.UpdateAllOpenViews();
            }

            isServerRegistered = false;
        }

        /// <summary>
        /// Returns false when the curve had no buffers yet, for example while it was still waiting
        /// in itemQueue.
        /// </summary>
        private bool RemoveObject(Curve item)
        {
            if (bufferCache.Remove(item))
            {
                m_outline = CombineOutlines(bufferCache.Values.Select(x => x.Item1));
                return true;
            }
            return false;
        }


        /// <summary>
        /// Takes the component-wise minimum of the minimum points and maximum of the maximum
        /// points. Example: (0,0,0)-(1,1,1) and (2,-1,0)-(3,0,1) combine to (0,-1,0)-(3,1,1). With
        /// no outlines, the result keeps double.MaxValue as its minimum and double.MinValue as its
        /// maximum.
        /// </summary>
        private Outline CombineOutlines(IEnumerable<Outline> outlines)
        {
            double xMin = double.MaxValue, yMin = double.MaxValue, zMin = double.MaxValue;
            double xMax = double.MinValue, yMax = double.MinValue, zMax = double.MinValue;
            foreach (Outline outline in outlines)
            {
                if (xMin > outline.MinimumPoint.X) xMin = outline.MinimumPoint.X;
                if (yMin > outline.MinimumPoint.Y) yMin = outline.MinimumPoint.Y;
                if (zMin > outline.MinimumPoint.Z) zMin = outline.MinimumPoint.Z;

                if (xMax < outline.MaximumPoint.X) xMax = outline.MaximumPoint.X;
                if (yMax < outline.MaximumPoint.Y) yMax = outline.MaximumPoint.Y;
                if (zMax < outline.MaximumPoint.Z) zMax = outline.MaximumPoint.Z;
            }
            return new(new(xMin, yMin, zMin), new(xMax, yMax, zMax));
        }

        public Autodesk.Revit.DB.ExternalService.ExternalServiceId GetServiceId()
        {
            return ExternalServices.BuiltInExternalServices.DirectContext3DService;
        }

        public Guid GetServerId()
        {
            return m_guid;
        }
        public string GetVendorId()
        {
            return @"ELMEREL";
        }

        public string GetName()
        {
            return @"Revit Transient Graphics Server";
        }

        public string GetDescription()
        {
            return @"Transient graphics for Revit.";
        }

        public string GetApplicationId()
        {
            return @"";
        }

        public string GetSourceId()
        {
            return @"";
        }

        public bool UsesHandles()
        {
            return false;
        }

        /// <summary>
        /// Accepts any view while an update is pending or buffers are cached; otherwise only views
        /// of the tracked document qualify.
        /// </summary>
        public bool CanExecute(View view)
        {
            if (m_IsNeedUpdateBuffer || bufferCache.Count > 0)
                return true;

            return m_uiDocument.Document.Equals(view.Document);
        }

        public Outline GetBoundingBox(View view)
        {
            return m_outline;
        }


        /// <summary>
        /// Declares that geometry is also submitted in the transparent pass; RenderScene does not
        /// check which pass it is in, so the same buffers are flushed in each pass.
        /// </summary>
        public bool UseInTransparentPass(View view)
        {
            return true;
        }


        private DrawingJigDisplayOptions options;

        /// <summary>
        /// Функция отрисовки
        /// </summary>
        /// <param name="view"></param>
        /// <param name="displayStyle"></param>
        public void RenderScene(View view, DisplayStyle displayStyle)
        {
            try
            {
                // Box spanning the two end points and the point at normalized parameter 0.5.
                Outline GetCurveOutline(Curve g)
                {
                    var p1 = g.GetEndPoint(0);
                    var outline = new Outline(p1, p1);
                    outline.AddPoint(g.GetEndPoint(1));
                    outline.AddPoint(g.Evaluate(0.5, true));
                    return outline;
                }


                // Если есть новые объекты, то реализуем обработку структур данных
                if (m_IsNeedUpdateBuffer)
                {
                    while (itemQueue.Count > 0)
                    {
                        var curve = itemQueue.Dequeue();
                        // A curve whose tessellation or buffers throw is dropped from the queue
                        // without being cached, so it is never drawn. Add also throws when the
                        // same curve instance is already cached.
                        try
                        {
                            bufferCache.Add(curve, (GetCurveOutline(curve), RenderingPassBufferStorage.ProcessCurve(curve, options.CurveColorWithTransparency)));
                        }
                        catch (Exception)
                        {

                        }
                    }
                    m_IsNeedUpdateBuffer = false;
                }

                if (displayStyle != DisplayStyle.Shading)
                {
                    if (bufferCache.Count > 0)
                    {
                        foreach (var cachedСurve in bufferCache.Values)
                        {
                            DrawContext.FlushBuffer(
                                        cachedСurve.Item2.VertexBuffer,
                                        cachedСurve.Item2.VertexBufferCount,
                                        cachedСurve.Item2.IndexBuffer,
                                        cachedСurve.Item2.IndexBufferCount,
                                        cachedСurve.Item2.VertexFormat,
                                        cachedСurve.Item2.EffectInstance,
                                        PrimitiveType.LineList,
                                        0,
                                        cachedСurve.Item2.PrimitiveCount);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Logger.Error(ex, "Render scence");
            }
        }
        // Очистка буфера
        public virtual void Dispose()
        {
            UnregisterServer(true);
            bufferCache.Clear();
        }

        #endregion
        private bool isServerRegistered = false;
        private bool m_IsNeedUpdateBuffer = false;
    }
}
