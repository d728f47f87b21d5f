namespace Landscape.Common.Triangulation
{
    /// <summary>
    /// How firmly a triangulation vertex holds its place when another point lands near it: a
    /// high point gives way to any other, a low point only to a locked point.
    /// </summary>
    public enum SlabShapeVertexType
    {
        LockedHighPoint,
        LockedLowPoint,
        LockedPoint,
    }
}
