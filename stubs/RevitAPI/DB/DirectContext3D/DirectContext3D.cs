// Stand-in for the host's API (Autodesk Revit 2025): DirectContext3D buffers, streams and a draw context; nothing renders here, so nothing written is kept.
using System;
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

    public abstract partial class Buffer
    {
        internal Buffer() { }

        public void Map(int size) { }

        public void Unmap() { }
    }

    public partial class VertexBuffer : Buffer
    {
        public VertexBuffer(int sizeInFloats) { }

        public VertexStreamPositionColored GetVertexStreamPositionColored() => new VertexStreamPositionColored();
    }

    public partial class IndexBuffer : Buffer
    {
        public IndexBuffer(int sizeInShortInts) { }

        public IndexStreamLine GetIndexStreamLine() => new IndexStreamLine();

        public IndexStreamTriangle GetIndexStreamTriangle() => new IndexStreamTriangle();
    }

    public partial class VertexPositionColored
    {
        public VertexPositionColored(XYZ position, ColorWithTransparency color) { }

        // Three floats of position and one of packed colour.
        public static int GetSizeInFloats() => 4;
    }

    public partial class IndexLine
    {
        public IndexLine(int index0, int index1) { }

        public static int GetSizeInShortInts() => 2;
    }

    public partial class IndexTriangle
    {
        public IndexTriangle(int index0, int index1, int index2) { }

        public static int GetSizeInShortInts() => 3;
    }

    public partial class VertexStreamPositionColored
    {
        internal VertexStreamPositionColored() { }

        public void AddVertex(VertexPositionColored vertexPositionColored) { }
    }

    public partial class IndexStreamLine
    {
        internal IndexStreamLine() { }

        public void AddLine(IndexLine line) { }
    }

    public partial class IndexStreamTriangle
    {
        internal IndexStreamTriangle() { }

        public void AddTriangle(IndexTriangle triangle) { }
    }

    public partial class VertexFormat
    {
        public VertexFormat(VertexFormatBits vertexFormatBits) { }
    }

    public partial class EffectInstance
    {
        public EffectInstance(VertexFormatBits vertexFormatBits) { }
    }

    public static partial class DrawContext
    {
        /// <summary>
        /// Always false in this stub. Revit returns true while it draws the transparent pass, so
        /// code for that pass is never reached here.
        /// </summary>
        public static bool IsTransparentPass() => false;

        public static void FlushBuffer(VertexBuffer vertexBuffer, int vertexCount, IndexBuffer indexBuffer, int indexCount,
            VertexFormat vertexFormat, EffectInstance effectInstance, PrimitiveType primitiveType, int start, int primitiveCount) { }
    }
}
