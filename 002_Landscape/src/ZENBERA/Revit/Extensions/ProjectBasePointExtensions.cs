namespace ZENBERA.Revit.Extensions;

public static class ProjectBasePointExtensions
{
    /// <summary>
    /// Maps coordinates measured from the project base point to internal coordinates. Project
    /// coordinates keep project north, so only the base point's position moves them.
    /// </summary>
    public static Transform GetProjectBasePointCoordinateTransform(this Document document)
        => Transform.CreateTranslation(BasePoint.GetProjectBasePoint(document).Position);
}
