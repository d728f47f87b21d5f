/*
 * Extracts closed boundary loops from the upward-facing surfaces of Revit solids, optionally in
 * the coordinates of a linked model. For each solid, top faces are chosen by their normal, and
 * edges used by only one of those faces are kept as the rim. Each rim edge is wrapped in an
 * EdgeInfo carrying the document and link transform, and FindLoops chains them into EdgeLoops,
 * dropping any that do not close. The Inner variants rank each solid's loops by 2D area and drop
 * the largest, leaving the holes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.IFC;

using Landscape.SubElement.InfillSlab.Models;

namespace Landscape.Common.Services {
    internal static class ElementEdgeLoopService {
        /// <summary>
        /// Returns the closed loops of one solid; a solid whose top faces yield no boundary edges
        /// makes FindLoops throw.
        /// </summary>
        public static List<EdgeLoop> GetEdgeLoops( this Solid solid, Document activeDoc, Transform revitLinkTransform = null ) {
            var boundaryEdges = solid.GetTopFaces().ToArray().GetBoundaryEdges();

            return boundaryEdges
                .Select( edge => new EdgeInfo( activeDoc, revitLinkTransform, edge ) )
                .FindLoops();
        }

        public static List<List<EdgeLoop>> GetEdgeLoopsGroups( this List<Solid> solids, Document activeDoc, Transform revitLinkTransform = null ) {
            return solids
                .Select( solid => solid.GetEdgeLoops( activeDoc, revitLinkTransform ) )
                .ToList();
        }

        /// <summary>
        /// Treats the largest-area loop of each solid as its outer boundary and keeps the rest,
        /// largest first. Example: loops of area 100, 4 and 9 yield 9 then 4; a solid with one loop
        /// yields an empty list.
        /// </summary>
        public static List<List<EdgeLoop>> GetInnerEdgeLoopsGroups( this List<Solid> solids, Document activeDoc, Transform revitLinkTransform = null ) {
            return solids.GetEdgeLoopsGroups( activeDoc, revitLinkTransform )
                .Select( x => x.OrderByDescending( el => ExporterIFCUtils.ComputeAreaOfCurveLoops( new[] { el.CurveLoop2D } ) ).Skip( 1 ).ToList() )
                .ToList();
        }

        /// <summary>
        /// For a linked element, the link's document and its total transform are used; otherwise
        /// the element's own document and the identity transform are used.
        /// </summary>
        public static List<List<EdgeLoop>> GetEdgeLoopsGroups( this Element element, RevitLinkInstance linkInstance ) {
            var activeDoc = linkInstance?.Document ?? element.Document;
            var revitLinkTransform = linkInstance?.GetTotalTransform() ?? Transform.Identity;

            return GeometryUtil.GetAllSolids( element ).GetEdgeLoopsGroups( activeDoc, revitLinkTransform );
        }

        public static List<List<EdgeLoop>> GetInnerEdgeLoopsGroups( this Element element, RevitLinkInstance linkInstance ) {
            return element.GetEdgeLoopsGroups( linkInstance )
                .Select( x => x.OrderByDescending( el => ExporterIFCUtils.ComputeAreaOfCurveLoops( new[] { el.CurveLoop2D } ) ).Skip( 1 ).ToList() )
                .ToList();
        }

        /// <summary>
        /// Grows a loop from the last edge by attaching any remaining edge that connects. When
        /// nothing connects, it starts a new loop. Loops that never close are discarded. An empty
        /// input throws at edgeList[edgeList.Count - 1].
        /// </summary>
        private static List<EdgeLoop> FindLoops( this IEnumerable<EdgeInfo> edgeInfos ) {
            var edgeList = edgeInfos.ToList();

            EdgeLoop singleLoop = new EdgeLoop( edgeList[edgeList.Count - 1] );
            edgeList.RemoveAt( edgeList.Count - 1 );

            List<EdgeLoop> result = new List<EdgeLoop> { singleLoop };

            while( edgeList.Count > 0 ) {
                Boolean bConnected = false;
                // Only the newest loop is extended. Remaining edges are scanned from the end, the
                // first edge that TryConnect accepts is taken out, and the next pass scans from
                // the end again.
                for( int i = ( edgeList.Count - 1 ); i >= 0; i-- ) {
                    if( singleLoop.TryConnect( edgeList[i] ) ) {
                        bConnected = true;
                        edgeList.RemoveAt( i );
                        break;
                    }
                }

                // When no remaining edge fits the current loop, the last remaining edge starts a
                // new loop; earlier loops are never revisited.
                if( !bConnected ) {
                    singleLoop = new EdgeLoop( edgeList[edgeList.Count - 1] );
                    edgeList.RemoveAt( edgeList.Count - 1 );
                    result.Add( singleLoop );
                }
            }

            return result.Where( x => x.IsClosed() ).ToList();
        }

        public static IEnumerable<Face> GetTopFaces( this Solid solid ) {
            var faces = solid.Faces;
            foreach( Face face in faces ) {
                // A planar face counts when its normal points straight up, with Z almost 1.
                if( face is PlanarFace planarFace
                    && planarFace.FaceNormal.Z.IsAlmostEqual( 1.0 ) ) {
                    yield return face;
                }
                else if( face.OrientationMatchesSurfaceOrientation
                    && ( face is not RuledFace ruledFace || !ruledFace.IsExtruded ) ) {

                    // Other faces count when their orientation matches their surface and they are
                    // not extruded ruled faces. They are judged by the normal at UV (0,0), whose Z
                    // must be positive and not almost 0.
                    var normalAtOrigin = face.ComputeNormal( UV.Zero );
                    if( !( normalAtOrigin.Z < 0 ) && !normalAtOrigin.Z.IsAlmostEqual( 0.0 ) ) {
                        yield return face;
                    }
                }
            }
        }

        private static IList<Edge> GetBoundaryEdges( this IList<Face> faces ) {
            var allEdges = faces
                .SelectMany( x => x.EdgeLoops.Cast<EdgeArray>() )
                .SelectMany( x => x.Cast<Edge>() )
                .ToArray();

            // Keeps only edges that == finds exactly once across all the faces' loops, so an edge
            // shared by two top faces is dropped as interior. The count check is quadratic in the
            // number of edges.
            return allEdges
                .Where( x => allEdges.Count( edge => edge == x ) == 1 )
                .ToArray();
        }

    }
}
