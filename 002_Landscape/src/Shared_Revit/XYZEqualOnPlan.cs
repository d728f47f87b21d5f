namespace Shared_Revit
{
    /// <summary>
    /// Points are equal when X and Y each differ by at most Precision; Z is ignored.
    /// </summary>
    public class XYZEqualOnPlan : IEqualityComparer<XYZ>
    {
        public static XYZEqualOnPlan Instance { get; } = new XYZEqualOnPlan();

        // Revit's vertex tolerance, in feet (inferred).
        public double Precision { get; set; } = 0.0005233;

        public bool Equals(XYZ x, XYZ y)
            => ReferenceEquals(x, y) || x != null && y != null && Math.Abs(x.X - y.X) <= Precision && Math.Abs(x.Y - y.Y) <= Precision;

        /// <summary>
        /// The plan cell, 1000 × Precision wide, that holds the point: equal points share it unless
        /// they straddle a cell border, which few do.
        /// </summary>
        public int GetHashCode(XYZ obj)
        {
            var cell = Precision * 1000;
            return Math.Floor(obj.X / cell).GetHashCode() * 397 ^ Math.Floor(obj.Y / cell).GetHashCode();
        }
    }
}
