/*
 * Places family instances at the block insertions found inside an imported CAD instance.
 * GetBlockInfos flattens the CAD geometry into name and transform pairs. Execute then goes through
 * the settings rows in order and matches each row's wildcard pattern against those names. For each
 * match it creates an instance at the origin, then rotates, moves, raises and optionally mirrors
 * it. Matched blocks are removed from the shared list, so a later row cannot place a second family
 * on the same block. Revit element creation here needs a transaction opened by the caller, and
 * progress messages go to an optional sink.
 */
using Autodesk.Revit.DB;
using Landscape.CAD.FamilyByBlock.Models;
using DA.WPF;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Landscape.CAD.FamilyByBlock.Services
{
    class FamilyByBlockServices
    {
        private readonly FamilyByBlockSettings options;
        private readonly ProgressInformation progress;
        /// <summary>
        /// The progress sink may be null, so every report goes through a null-conditional call.
        /// </summary>
        public FamilyByBlockServices(FamilyByBlockSettings options, ProgressInformation progress)
        {
            this.options = options;
            this.progress = progress;
        }
        /// <summary>
        /// get blocks from CAD -> Create families
        /// </summary>
        public void Execute(ImportInstance cadInstance)
        {
            // 1. get blocks from CAD
            Document doc = cadInstance.Document;
            // Materialized into a list because matched entries are removed during the loop.
            List<Tuple<string, Transform>> blockInfos = GetBlockInfos(cadInstance).ToList();

            // Despite the variable name, this holds the Level that hosts every created instance.
            var view = doc.GetElement(options.LevelUniqueId) as Level;
            int families = 0;
            int createdFamilies = 0;
            foreach (var item in options.Items)
            {
                int foundBlocks = 0;
                int createdBlocks = 0;
                // The correction applies only when block locations are not being fixed and at
                // least one internal offset is nonzero. For example, X=0 and Y=0 leave the
                // instance at the block origin.
                bool isCorrectLocation = !options.IsFixingBlockLocation && (!item.GetInternalCorrectionX().IsAlmostEqual(0) || !item.GetInternalCorrectionY().IsAlmostEqual(0));
                // The offset is in the block's local coordinates and is later mapped through the
                // block transform, so it turns with the block.
                XYZ correctLocation = isCorrectLocation ? new XYZ(item.GetInternalCorrectionX(), item.GetInternalCorrectionY(), 0) : null;
                var type = doc.GetElement(item.FamilySymbolGUID) as FamilySymbol;
                // Revit requires a symbol to be active before instances of it are created.
                if (!type.IsActive)
                {
                    type.Activate();
                }

                progress?.UpdateProgress($"Looking for blocks '{item.BlockName}'\n");

                // Turns the wildcards into a regex, with "?" matching one character and "*"
                // matching any run, so "Tree*" becomes "Tree.*". Other regex characters are not
                // escaped.
                Regex regex = new Regex(item.BlockName.Replace("?", ".{1}").Replace("*", ".*"));
                // Iterates backwards so that RemoveAt(i) does not shift the entries still to be
                // visited.
                for (int i = blockInfos.Count - 1; i >= 0; i--)
                {
                    var block = blockInfos[i];
                    Match match = regex.Match(block.Item1);
                    // The regex is not anchored, so the match must equal the whole name. The
                    // pattern "Tree" finds "Tree" inside "BigTree", but that value differs from
                    // the name and the block is skipped.
                    if (match.Value == block.Item1)
                    {
                        foundBlocks++;
                        progress?.UpdateProgress($"  >> Found block '{block.Item1}'");
                        try
                        {
                            // Created at the origin, so the rotation about the Z axis through the
                            // origin in step 1 happens before any translation.
                            FamilyInstance instance = doc.Create.NewFamilyInstance(XYZ.Zero, type, view, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                            bool needMirrorAtEnd = false;
                            if (item.IsRotate)
                            {
                                //1.Rotate from X to EndX
                                if (block.Item2.BasisZ.Z > 0 && block.Item2.HasReflection)
                                {
                                    if (ElementTransformUtils.CanMirrorElement(instance.Document, instance.Id))
                                    {
                                        needMirrorAtEnd = true;
                                    }
                                }
                                // Adds the user correction angle, converted from degrees to
                                // radians (90° gives π/2), on top of the block transform.
                                Transform transform = block.Item2.Multiply(Transform.CreateRotation(XYZ.BasisZ, item.CorrectionAngle * Math.PI / 180));
                                // Counterclockwise angle about Z from world X to the block's X
                                // axis, in the range 0 to 2π.
                                double angle = XYZ.BasisX.AngleOnPlaneTo(transform.BasisX, XYZ.BasisZ);
                                ElementTransformUtils.RotateElement(doc, instance.Id, Line.CreateBound(XYZ.Zero, XYZ.BasisZ), angle);
                            }
                            //2.Move from Zero to X (of block)
                            if (isCorrectLocation)
                            {
                                // The local offset is mapped into model coordinates, and the
                                // vertical position is left to step 3.
                                ElementTransformUtils.MoveElement(doc, instance.Id, block.Item2.OfPoint(correctLocation).ChangeElevation(0));
                            }
                            else
                            {
                                ElementTransformUtils.MoveElement(doc, instance.Id, block.Item2.Origin.ChangeElevation(0));
                            }
                            //3. Move (if need) the family with elevation
                            if (options.IsAssignElevation)
                            {
                                // Read after the moves so that the elevation offsets below are
                                // computed relative to the instance's current height.
                                var location = (instance.Location as LocationPoint).Point;
                                double offset = options.Offset;
                                if (options.IsFixedElevation)
                                {
                                    // A fixed elevation is used directly when it is internal,
                                    // otherwise it is converted from shared or project-based
                                    // coordinates. Subtracting the current Z makes the move
                                    // relative: a target of 10 with Z=2 moves the instance by 8.
                                    offset = (options.ElevationType == Common.BasePointTypeEnum.Internal ? options.FixedElevation : doc.GetInternalElevation(options.FixedElevation, options.ElevationType == Common.BasePointTypeEnum.Shared)) - location.Z;
                                }
                                else if (options.IsElevationFromBlock)
                                {
                                    // Lifts the instance to the Z of the block insertion.
                                    offset = block.Item2.Origin.Z - location.Z;
                                }
                                ElementTransformUtils.MoveElement(doc, instance.Id, new XYZ(0, 0, offset));
                            }
                            if (needMirrorAtEnd)
                            {
                                var location = (instance.Location as LocationPoint)?.Point;
                                if (location != null)
                                {
                                    // Mirrors across the vertical plane that contains the
                                    // instance's X axis through its location, whose normal is X ×
                                    // Z.
                                    Transform trans = instance.GetTotalTransform();
                                    XYZ crossProduct = trans.BasisX.CrossProduct(XYZ.BasisZ);
                                    using (Plane plane = Plane.CreateByNormalAndOrigin(crossProduct, location))
                                    {
                                        // MirrorElement creates a mirrored copy, so the unmirrored
                                        // original is deleted afterwards.
                                        ElementTransformUtils.MirrorElement(instance.Document, instance.Id, plane);
                                        instance.Document.Delete(instance.Id);
                                    }
                                }
                            }
                            progress?.UpdateProgress($"    >>Family {type.Name} created");

                            // Only successfully placed blocks are removed, so a block that failed
                            // stays available to later rows.
                            blockInfos.RemoveAt(i);
                            createdBlocks++;
                        }
                        catch (Exception ex)
                        {
                            // A failure on one block is reported, and the loop continues with the
                            // remaining blocks.
                            progress?.UpdateProgress($"    >>Error: Can not create family: {ex.Message}");
                        }
                    }
                }

                families += foundBlocks;
                createdFamilies += createdBlocks;
                progress?.UpdateProgress(createdBlocks == 0 ? "No family created" : $"{createdBlocks}/{foundBlocks} families created");
            }
            progress?.UpdateProgress($"Done:  {(createdFamilies == 0 ? "No family created" : $"{createdFamilies}/{families} families created")}\n");
        }
        /// <summary>
        /// Both branches take the first GeometryInstance of the import as the CAD file and read the
        /// nested GeometryInstances as blocks, with transforms composed from the file transform. A
        /// block's name is the part of its symbol name after ".dwg", ".dxf" or ".dgn", trimmed of
        /// spaces and dots, so "site.dwg.Tree_01" yields "Tree_01". Blocks whose names contain none
        /// of these extensions are dropped. The sequence is deferred and runs only when Execute
        /// calls ToList.
        /// </summary>
        private IEnumerable<Tuple<string, Transform>> GetBlockInfos(ImportInstance importInstance)
        {
            //1. Big objects
            if (options.IsFixingBlockLocation)
            {
                var geometryElement = importInstance.get_Geometry(new Options());
                if (geometryElement?.FirstOrDefault(x => x is GeometryInstance) is not GeometryInstance instance)
                    return Enumerable.Empty<Tuple<string, Transform>>();
                Transform mainTransform = instance.Transform;
                GeometryElement symbolGeometry = instance.GetSymbolGeometry();
                if (symbolGeometry == null)
                    return null;

                var elements = symbolGeometry.Select(x => x as GeometryInstance);
                if (elements == null)
                    return null;

                var block = elements.Where(x => x != null);
                if (block == null)
                    return null;
                return block.Select(gi =>
                {
                    Element element = gi.GetDocument().GetElement(gi.GetSymbolGeometryId().SymbolId);
                    int index = element.Name.IndexOf(".dwg", 0, StringComparison.OrdinalIgnoreCase);
                    if (index < 0)
                    {
                        index = element.Name.IndexOf(".dxf", 0, StringComparison.OrdinalIgnoreCase);
                    }
                    if (index < 0)
                    {
                        index = element.Name.IndexOf(".dgn", 0, StringComparison.OrdinalIgnoreCase);
                    }
                    if(index < 0) return null;

                    string name = element.Name.Substring(index + 4, element.Name.Length - (index + 4)).Trim(new char[] {' ', '.'});
                    var outline = GetOutline(gi);
                    if (outline == null) return null;
                    // Horizontal offset from the block's insertion point to the centre of its
                    // geometry outline.
                    XYZ dif = ((outline.MinimumPoint + outline.MaximumPoint) / 2).ChangeElevation(0) - gi.Transform.Origin.ChangeElevation(0);
                    // The insertion point is replaced only when it lies more than twice the
                    // outline's horizontal diagonal from the geometry centre. With a diagonal of 1
                    // and an offset of 50, the block is shifted onto its centre.
                    if(dif.GetLength() > 2 * outline.MinimumPoint.DistanceTo(outline.MaximumPoint.ChangeElevation(outline.MinimumPoint.Z))) 
                    {
                        return new Tuple<string, Transform>(name, mainTransform.Multiply(Transform.CreateTranslation(dif).Multiply(gi.Transform)));
                    }
                    return new Tuple<string, Transform>(name, mainTransform.Multiply(gi.Transform));
                }).Where(x => x != null);
            }
            //2. Small objects
            else
            {
                var geometryElement = importInstance.get_Geometry(new Options());
                if (geometryElement?.FirstOrDefault(x => x is GeometryInstance) is not GeometryInstance instance)
                    return Enumerable.Empty<Tuple<string, Transform>>();
                Transform mainTransform = instance.Transform;
                GeometryElement symbolGeometry = instance.GetSymbolGeometry();
                if (symbolGeometry == null)
                    return null;
                var blocks = symbolGeometry.Where(x => x is GeometryInstance);
                if (blocks == null)
                    return null;

                return blocks.Select(x =>
                {
                    GeometryInstance gi = x as GeometryInstance;
                    Element element = gi.GetDocument().GetElement(gi.GetSymbolGeometryId().SymbolId);
                    int index = element.Name.IndexOf(".dwg", 0, StringComparison.OrdinalIgnoreCase);
                    if (index < 0)
                    {
                        index = element.Name.IndexOf(".dxf", 0, StringComparison.OrdinalIgnoreCase);
                    }
                    if (index < 0)
                    {
                        index = element.Name.IndexOf(".dgn", 0, StringComparison.OrdinalIgnoreCase);
                    }
                    if (index < 0) return null;
                    return new Tuple<string, Transform>((index < 0 ? element.Name : element.Name.Substring(index + 4, element.Name.Length - (index + 4))).Trim(new char[] {' ', '.'}), mainTransform.Multiply(gi.Transform));
                }).Where(x => x != null);
            }
        }
        /// <summary>
        /// Builds an approximate bounding outline from the block's curves and polylines. Bound
        /// curves add their ends and midpoint, unbound arcs add four axis-extreme points, and other
        /// geometry is ignored. The result is null when no points are found.
        /// </summary>
        private Outline GetOutline(GeometryInstance gi)
        {
            Outline outline = null;
            var geo = gi.GetInstanceGeometry();
            foreach (var item in geo)
            {
                List<XYZ> points = new List<XYZ>();
                if (item is Curve curve)
                {
                    if (curve.IsBound)
                    {
                        points.Add(curve.GetEndPoint(0));
                        points.Add(curve.GetEndPoint(1));
                        points.Add(curve.Evaluate(0.5, normalized: true));
                    }
                    else
                    {
                        if (item is not Arc arc)
                            continue;
                        XYZ radiusY = new XYZ(0, arc.Radius, 0);
                        XYZ radiusX = new XYZ(arc.Radius, 0, 0);
                        points.Add(arc.Center + radiusY);
                        points.Add(arc.Center - radiusY);
                        points.Add(arc.Center + radiusX);
                        points.Add(arc.Center - radiusX);
                    }
                }
                else if (item is PolyLine polyLine)
                {
                    points.AddRange(polyLine.GetCoordinates());
                }
                if (points.Count == 0)
                    continue;

                if (outline == null)
                    outline = new Outline(points[0], points[0]);
                foreach (XYZ point in points)
                {
                    outline.AddPoint(point);
                }
            }

            return outline;
        }


    }
}
