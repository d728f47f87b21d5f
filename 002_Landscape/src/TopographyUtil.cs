/*
 * Reads the first mesh of a topography surface and turns it into floor input. Each triangle yields
 * three MeshEdge objects that compare by vertex indices in either direction. An edge shared by two
 * triangles therefore groups or deduplicates as one, and edges occurring exactly once form the
 * outer and hole boundaries. Boundary edges are returned as lines or chained into ordered point
 * loops. Those loops can be thinned by a tolerance and closed into a CurveArray for floor creation
 * and area measurement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.IFC;
using Landscape;

internal static class TopographyUtil
{
	private const double epsilon = 0.0001;

	/// <summary>
	/// Keeps only the edges whose group has a single member. Line.CreateBound throws for edges too
	/// short for Revit, and those edges are dropped instead of failing the call.
	/// </summary>
	public static List<Curve> GetBoundaryCurves(this TopographySurface topo)
	{
		return (from x in (from x in GetTopoMeshEdge(topo).GroupBy((MeshEdge x) => x, (MeshEdge x) => x)
				where x.Count() == 1
				select x).Select((IGrouping<MeshEdge, MeshEdge> x) => x.Key).Select<MeshEdge, Curve>(delegate(MeshEdge x)
			{
				try
				{
					return Line.CreateBound(x.StartVertex, x.EndVertex);
				}
				catch (Exception)
				{
					return null;
				}
			})
			where x != null
			select x).ToList();
	}

	private static IEnumerable<MeshEdge> GetTopoMeshEdge(TopographySurface topo)
	{
		Mesh mesh = topo.GetTopoMesh().First();
		return from triangle in Enumerable.Range(0, mesh.NumTriangles).Select(mesh.get_Triangle)
			from edge in new MeshEdge[3]
			{
				new MeshEdge(triangle.get_Index(0), triangle.get_Vertex(0), triangle.get_Index(1), triangle.get_Vertex(1)),
				new MeshEdge(triangle.get_Index(1), triangle.get_Vertex(1), triangle.get_Index(2), triangle.get_Vertex(2)),
				new MeshEdge(triangle.get_Index(2), triangle.get_Vertex(2), triangle.get_Index(0), triangle.get_Vertex(0))
			}
			select edge;
	}

	/// <summary>
	/// Returns each distinct edge once, transformed when a transform is given. An interior edge
	/// keeps the orientation of the first triangle that produced it. The result is null rather than
	/// empty when the mesh has no triangles.
	/// </summary>
	public static List<Tuple<XYZ, XYZ>> GetTopoEdges(this TopographySurface topo, Transform transform)
	{
		Mesh mesh = topo.GetTopoMesh().First();
		IEnumerable<MeshTriangle> enumerable = from x in Enumerable.Range(0, mesh.NumTriangles)
			select mesh.get_Triangle(x);
		if (enumerable == null || enumerable.Count() == 0)
		{
			return null;
		}
		bool flag = transform == null;
		List<MeshEdge> list = new List<MeshEdge>();
		foreach (MeshTriangle item2 in enumerable)
		{
			XYZ vertex = (flag ? item2.get_Vertex(0) : transform.OfPoint(item2.get_Vertex(0)));
			XYZ vertex2 = (flag ? item2.get_Vertex(1) : transform.OfPoint(item2.get_Vertex(1)));
			XYZ vertex3 = (flag ? item2.get_Vertex(2) : transform.OfPoint(item2.get_Vertex(2)));
			list.Add(new MeshEdge(item2.get_Index(0), vertex, item2.get_Index(1), vertex2));
			list.Add(new MeshEdge(item2.get_Index(1), vertex2, item2.get_Index(2), vertex3));
			list.Add(new MeshEdge(item2.get_Index(2), vertex3, item2.get_Index(0), vertex));
		}
		if (list.Count == 0)
		{
			return null;
		}
		list = list.Distinct().ToList();
		if (list != null && list.Count > 0)
		{
			return list.Select((MeshEdge x) => new Tuple<XYZ, XYZ>(x.StartVertex, x.EndVertex)).ToList();
		}
		return null;
	}

	/// <summary>
	/// Points count as duplicates when both X and Y lie within 0.0001. Z is ignored, so the first
	/// point at a plan position wins.
	/// </summary>
	private static void AddPointIfNotMatchIn2D(List<XYZ> retVal, XYZ pointToAdd)
	{
		if (!retVal.Any((XYZ p) => p.X.IsAlmostEqual(pointToAdd.X, 0.0001) && p.Y.IsAlmostEqual(pointToAdd.Y, 0.0001)))
		{
			retVal.Add(pointToAdd);
		}
	}

	/// <summary>
	/// Collects where the plan projection of the start-to-end segment meets the boundary curves.
	/// Everything is flattened to the Z of the first boundary's start point, and points are merged
	/// in plan.
	/// </summary>
	private static List<XYZ> FindXYEdgeIntersection(List<Curve> boundaries, XYZ startPoint, XYZ endPoint)
	{
		List<XYZ> retVal = new List<XYZ>();
		void AddIntersectionIfPossible(Line line, Curve curve)
		{
			IntersectionResultArray resultArray;
			// Equal or Superset adds the segment's ends, Subset adds the curve's ends, and Overlap
			// adds each reported point. Any other result adds nothing.
			switch (line.Intersect(curve, out resultArray))
			{
			case SetComparisonResult.Equal:
			case SetComparisonResult.Superset:
				AddPointIfNotMatchIn2D(retVal, startPoint);
				AddPointIfNotMatchIn2D(retVal, endPoint);
				break;
			case SetComparisonResult.Subset:
				AddPointIfNotMatchIn2D(retVal, curve.GetEndPoint(0));
				AddPointIfNotMatchIn2D(retVal, curve.GetEndPoint(1));
				break;
			case SetComparisonResult.Overlap:
				foreach (IntersectionResult item2 in resultArray)
				{
					AddPointIfNotMatchIn2D(retVal, item2.XYZPoint);
				}
				break;
			}
		}
		if (boundaries == null || boundaries.Count == 0 || startPoint == null || endPoint == null)
		{
			return retVal;
		}
		double z = boundaries.First().GetEndPoint(0).Z;
		Line line2 = Line.CreateBound(new XYZ(startPoint.X, startPoint.Y, z), new XYZ(endPoint.X, endPoint.Y, z));
		foreach (Curve boundary in boundaries)
		{
			AddIntersectionIfPossible(line2, boundary);
		}
		return retVal;
	}

	/// <summary>
	/// Walks the remaining boundary edges into one point chain per pass, so a surface with holes
	/// gives several loops. Each pass first removes the edges already consumed. The loop ends on
	/// the pass that finds no edges left, which adds an empty chain. Chains under three points are
	/// filtered out, and that empty chain goes with them.
	/// </summary>
	public static IEnumerable<IEnumerable<XYZ>> GetTopographySurfaceBoundariesPoints(this TopographySurface surface)
	{
		Mesh mesh = surface.GetTopoMesh().First();
		List<MeshEdge> boundaryEdges = (from x in (from triangle in Enumerable.Range(0, mesh.NumTriangles).Select(mesh.get_Triangle)
				from edge in new MeshEdge[3]
				{
					new MeshEdge(triangle.get_Index(0), triangle.get_Vertex(0), triangle.get_Index(1), triangle.get_Vertex(1)),
					new MeshEdge(triangle.get_Index(1), triangle.get_Vertex(1), triangle.get_Index(2), triangle.get_Vertex(2)),
					new MeshEdge(triangle.get_Index(2), triangle.get_Vertex(2), triangle.get_Index(0), triangle.get_Vertex(0))
				}
				select edge).GroupBy((MeshEdge x) => x, (MeshEdge x) => x)
			where x.Count() == 1
			select x).Select((IGrouping<MeshEdge, MeshEdge> x) => x.Key).ToList();
		HashSet<MeshEdge> visitedEdges = new HashSet<MeshEdge>();
		List<IEnumerable<XYZ>> list = new List<IEnumerable<XYZ>>();
		bool flag = true;
		while (flag)
		{
			boundaryEdges.RemoveAll(visitedEdges.Contains);
			IEnumerable<XYZ> boundaryPoints = GetBoundaryPoints(boundaryEdges, visitedEdges);
			flag = boundaryPoints != null && boundaryPoints.Count() > 0 && boundaryEdges.Count > 0;
			list.Add(boundaryPoints);
		}
		return list.Where((IEnumerable<XYZ> x) => x.Count() >= 3);
	}

	/// <summary>
	/// Starts at the first edge's start vertex and marks that edge visited. It then keeps taking
	/// any unvisited edge touching the current index and steps to that edge's other end, returning
	/// when none is found. For edges a-b, b-c, c-a the walk gives [a, c, b], and the start is not
	/// repeated.
	/// </summary>
	private static IEnumerable<XYZ> GetBoundaryPoints(IList<MeshEdge> boundaryEdges, HashSet<MeshEdge> visitedEdges)
	{
		List<XYZ> list = new List<XYZ>(boundaryEdges.Count);
		if (boundaryEdges.Count == 0)
		{
			return list;
		}
		uint currentPointIndex = boundaryEdges.First().StartVertexIndex;
		list.Add(boundaryEdges.First().StartVertex);
		visitedEdges.Add(boundaryEdges.First());
		while (boundaryEdges.Count > 0)
		{
			MeshEdge meshEdge = boundaryEdges.Where((MeshEdge x) => !visitedEdges.Contains(x)).FirstOrDefault((MeshEdge x) => x.StartVertexIndex == currentPointIndex || x.EndVertexIndex == currentPointIndex);
			if (meshEdge == null)
			{
				return list;
			}
			visitedEdges.Add(meshEdge);
			bool num = meshEdge.StartVertexIndex == currentPointIndex;
			currentPointIndex = (num ? meshEdge.EndVertexIndex : meshEdge.StartVertexIndex);
			XYZ item = (num ? meshEdge.EndVertex : meshEdge.StartVertex);
			list.Add(item);
		}
		return list;
	}

	/// <summary>
	/// Links the thinned points with lines and closes the loop from last back to first. Empty input
	/// throws in points.First(), and a single surviving point makes Line.CreateBound throw.
	/// </summary>
	public static CurveArray CreateFloorBoundariesFromPoints(this IList<XYZ> points, double shortCurveTolerance)
	{
		CurveArray curveArray = new CurveArray();
		IList<XYZ> list = FilterClosestPoints(points, shortCurveTolerance);
		for (int i = 0; i < list.Count - 1; i++)
		{
			curveArray.Append(Line.CreateBound(list[i], list[i + 1]));
		}
		curveArray.Append(Line.CreateBound(list.Last(), list.First()));
		return curveArray;
	}

	/// <summary>
	/// Keeps a point only if it is farther than the tolerance from the last kept point, then drops
	/// trailing points near the first. With tolerance 0.1 and
	/// (0,0),(0.05,0),(1,0),(1,1),(0.02,0.01), the result is (0,0),(1,0),(1,1).
	/// </summary>
	private static IList<XYZ> FilterClosestPoints(IList<XYZ> points, double shortCurveTolerance)
	{
		List<XYZ> list = new List<XYZ> { points.First() };
		foreach (XYZ point in points)
		{
			if ((point - list.Last()).GetLength() > shortCurveTolerance)
			{
				list.Add(point);
			}
		}
		while ((list.Last() - list.First()).GetLength() < shortCurveTolerance)
		{
			list.Remove(list.Last());
		}
		return list;
	}

	/// <summary>
	/// Builds one CurveLoop in stored order and lets the IFC exporter utility measure its area.
	/// CurveLoop.Create throws if the curves are not contiguous.
	/// </summary>
	public static double ComputeArea(this CurveArray curveArray)
	{
		CurveLoop item = CurveLoop.Create(curveArray.OfType<Curve>().ToList());
		return ExporterIFCUtils.ComputeAreaOfCurveLoops(new List<CurveLoop> { item });
	}

	/// <summary>
	/// Adds each surface point, transformed if a transform is given, to the slab shape. It then
	/// sets every slab vertex within 0.001 in X and Y to that point's Z. Each point rescans all
	/// slab vertices.
	/// </summary>
	public static void MakeFloorShapeByTopography(Floor floor, TopographySurface surface, Transform transform)
	{
		void TryDrawPoint(XYZ aPoint)
		{
			floor.GetSlabShapeEditor().AddPoint(aPoint);
			foreach (SlabShapeVertex slabShapeVertex in floor.GetSlabShapeEditor().SlabShapeVertices)
			{
				if (slabShapeVertex.Position.X.IsAlmostEqual(aPoint.X, 0.001) && slabShapeVertex.Position.Y.IsAlmostEqual(aPoint.Y, 0.001))
				{
					FloorUtil.ModifyVertexByZ(floor, slabShapeVertex, aPoint.Z);
				}
			}
		}
		floor.GetBoundingBox();
		if (transform == null)
		{
			foreach (XYZ point in surface.GetPoints())
			{
				TryDrawPoint(point);
			}
			return;
		}
		foreach (XYZ point2 in surface.GetPoints())
		{
			TryDrawPoint(transform.OfPoint(point2));
		}
	}

	/// <summary>
	/// Coordinates are carried along for output but take no part in equality.
	/// </summary>
	private class MeshEdge
	{
		public MeshEdge(uint startVertexIndex, XYZ startVertex, uint endVertexIndex, XYZ endVertex)
		{
			StartVertexIndex = startVertexIndex;
			EndVertexIndex = endVertexIndex;
			StartVertex = startVertex;
			EndVertex = endVertex;
		}

		public uint StartVertexIndex { get; }

		public uint EndVertexIndex { get; }

		public XYZ StartVertex { get; }

		public XYZ EndVertex { get; }

		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}
			if (this == obj)
			{
				return true;
			}
			return obj.GetType() == GetType() && Equals((MeshEdge)obj);
		}

		public override int GetHashCode()
		{
			// Multiplication is symmetric, so a-b and b-a hash alike, as Equals requires. For
			// example, indices 2 and 5 give 10 * 397 = 3970 either way.
			return unchecked((int)(StartVertexIndex * EndVertexIndex) * 397);
		}

		private bool Equals(MeshEdge other)
		{
			return (StartVertexIndex == other.StartVertexIndex && EndVertexIndex == other.EndVertexIndex) || (StartVertexIndex == other.EndVertexIndex && EndVertexIndex == other.StartVertexIndex);
		}
	}
}
