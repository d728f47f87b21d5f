// Stand-in for the host's API (Autodesk Revit 2025): DirectContext3D buffers that keep what is written to them, and a draw context that records flushes.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB.ExternalService;

namespace Autodesk.Revit.DB
{
    public enum DisplayStyle
    {
        Shading = 2,
    }
}

namespace Autodesk.Revit.DB.DirectContext3D
{
    public enum PrimitiveType
    {
        TriangleList,
        LineList,
    }

    [Flags]
    public enum VertexFormatBits
    {
        PositionColored = 5,
    }

    public interface IDirectContext3DServer : IExternalServer
    {
        string GetApplicationId();

        string GetSourceId();

        bool UsesHandles();

        bool CanExecute(View view);

        Outline GetBoundingBox(View view);

        bool UseInTransparentPass(View view);

        void RenderScene(View view, DisplayStyle displayStyle);
    }

    /// <summary>
    /// A buffer of a fixed size (floats for vertices, shorts for indices). Map opens it for writing
    /// from the start (earlier content goes); a stream then appends up to the mapped size.
    /// </summary>
    public abstract partial class Buffer
    {
        internal Buffer(int size) { Size = size; }

        internal int Size { get; }

        internal int MappedSize { get; private set; } = -1;

        internal bool IsMapped => MappedSize >= 0;

        internal int Used;

        public void Map(int size)
        {
            if (size < 0 || size > Size) throw new Exceptions.ArgumentException($"Cannot map {size} of a buffer of size {Size}.");
            MappedSize = size;
            Used = 0;
            Clear();
        }

        public void Unmap() => MappedSize = -1;

        internal abstract void Clear();

        internal void Take(int units)
        {
            if (!IsMapped) throw new InvalidOperationException("The buffer is not mapped.");
            if (Used + units > MappedSize) throw new InvalidOperationException("The stream would write past the mapped size of the buffer.");
            Used += units;
        }
    }

    public partial class VertexBuffer : Buffer
    {
        internal readonly List<VertexPositionColored> Vertices = new List<VertexPositionColored>();

        public VertexBuffer(int sizeInFloats) : base(sizeInFloats) { }

        internal override void Clear() => Vertices.Clear();

        public VertexStreamPositionColored GetVertexStreamPositionColored() => new VertexStreamPositionColored(this);
    }

    public partial class IndexBuffer : Buffer
    {
        // Vertex indices in write order: two per line, three per triangle.
        internal readonly List<int> Indices = new List<int>();

        public IndexBuffer(int sizeInShortInts) : base(sizeInShortInts) { }

        internal override void Clear() => Indices.Clear();

        public IndexStreamLine GetIndexStreamLine() => new IndexStreamLine(this);

        public IndexStreamTriangle GetIndexStreamTriangle() => new IndexStreamTriangle(this);
    }

    public partial class VertexPositionColored
    {
        public VertexPositionColored(XYZ position, ColorWithTransparency color)
        {
            Position = position;
            Color = color;
        }

        internal XYZ Position { get; }

        internal ColorWithTransparency Color { get; }

        // Three floats of position and one of packed colour.
        public static int GetSizeInFloats() => 4;
    }

    public partial class IndexLine
    {
        public IndexLine(int index0, int index1)
        {
            Index0 = index0;
            Index1 = index1;
        }

        internal int Index0 { get; }

        internal int Index1 { get; }

        public static int GetSizeInShortInts() => 2;
    }

    public partial class IndexTriangle
    {
        public IndexTriangle(int index0, int index1, int index2)
        {
            Index0 = index0;
            Index1 = index1;
            Index2 = index2;
        }

        internal int Index0 { get; }

        internal int Index1 { get; }

        internal int Index2 { get; }

        public static int GetSizeInShortInts() => 3;
    }

    public partial class VertexStreamPositionColored
    {
        private readonly VertexBuffer buffer;

        internal VertexStreamPositionColored(VertexBuffer buffer) { this.buffer = buffer; }

        public void AddVertex(VertexPositionColored vertexPositionColored)
        {
            buffer.Take(VertexPositionColored.GetSizeInFloats());
            buffer.Vertices.Add(vertexPositionColored);
        }
    }

    public partial class IndexStreamLine
    {
        private readonly IndexBuffer buffer;

        internal IndexStreamLine(IndexBuffer buffer) { this.buffer = buffer; }

        public void AddLine(IndexLine line)
        {
            buffer.Take(IndexLine.GetSizeInShortInts());
            buffer.Indices.Add(line.Index0);
            buffer.Indices.Add(line.Index1);
        }
    }

    public partial class IndexStreamTriangle
    {
        private readonly IndexBuffer buffer;

        internal IndexStreamTriangle(IndexBuffer buffer) { this.buffer = buffer; }

        public void AddTriangle(IndexTriangle triangle)
        {
            buffer.Take(IndexTriangle.GetSizeInShortInts());
            buffer.Indices.Add(triangle.Index0);
            buffer.Indices.Add(triangle.Index1);
            buffer.Indices.Add(triangle.Index2);
        }
    }

    public partial class VertexFormat
    {
        public VertexFormat(VertexFormatBits vertexFormatBits) { FormatBits = vertexFormatBits; }

        internal VertexFormatBits FormatBits { get; }
    }

    public partial class EffectInstance
    {
        public EffectInstance(VertexFormatBits vertexFormatBits) { FormatBits = vertexFormatBits; }

        internal VertexFormatBits FormatBits { get; }
    }

    public static partial class DrawContext
    {
        internal sealed partial class Flush
        {
            internal VertexBuffer VertexBuffer;
            internal int VertexCount;
            internal IndexBuffer IndexBuffer;
            internal int IndexCount;
            internal VertexFormat VertexFormat;
            internal EffectInstance EffectInstance;
            internal PrimitiveType PrimitiveType;
            internal int Start;
            internal int PrimitiveCount;
            internal bool InTransparentPass;
        }

        /// <summary>
        /// Every FlushBuffer call, in order; tests clear it.
        /// </summary>
        internal static readonly List<Flush> Flushes = new List<Flush>();

        internal static bool TransparentPass;

        public static bool IsTransparentPass() => TransparentPass;

        public static void FlushBuffer(VertexBuffer vertexBuffer, int vertexCount, IndexBuffer indexBuffer, int indexCount,
            VertexFormat vertexFormat, EffectInstance effectInstance, PrimitiveType primitiveType, int start, int primitiveCount)
        {
            Flushes.Add(new Flush
            {
                VertexBuffer = vertexBuffer,
                VertexCount = vertexCount,
                IndexBuffer = indexBuffer,
                IndexCount = indexCount,
                VertexFormat = vertexFormat,
                EffectInstance = effectInstance,
                PrimitiveType = primitiveType,
                Start = start,
                PrimitiveCount = primitiveCount,
                InTransparentPass = TransparentPass,
            });
        }

        /// <summary>
        /// A redraw of view as Revit does it: each active DirectContext3D server that can execute
        /// renders in the opaque pass, then again in the transparent pass if it asks for it.
        /// </summary>
        internal static void Render(View view, DisplayStyle displayStyle)
        {
            var service = (MultiServerService)ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.DirectContext3DService);
            foreach (var id in service.GetActiveServerIds())
            {
                if (!(service.Servers[id] is IDirectContext3DServer server) || !server.CanExecute(view)) continue;
                try
                {
                    TransparentPass = false;
                    server.RenderScene(view, displayStyle);
                    if (!server.UseInTransparentPass(view)) continue;
                    TransparentPass = true;
                    server.RenderScene(view, displayStyle);
                }
                finally { TransparentPass = false; }
            }
        }
    }
}
