/*
 * Wraps one TransientGraphicsServer, built from the Revit UI application, a view tracker and
 * optional display options, and exposes its add, remove, clear and dispose operations. Every
 * public method passes its arguments on in the same order and returns the server's result where
 * there is one. The server therefore holds all state about the shown objects and their keys and
 * groups. Callers add points, curves, edges, elements, arrows and sliders. They later remove them
 * one at a time, by key, by group or all at once, and dispose the manager to dispose the server.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZENBERA.Revit.TransientGraphics
{
    public sealed class TransientGraphicsManager : IDisposable
    {
        /// <summary>
        /// Created once in the constructor and never replaced, so every call in this class reaches
        /// the same server instance.
        /// </summary>
        private readonly TransientGraphicsServer transientGraphicsServer;

        public TransientGraphicsManager(
            UIApplication uiApp,
            ActiveUIViewTracker viewTracker,
            TransientGraphicsDisplayOptions options = null)
        {
            // options may be null and is passed on as given; any default handling is left to the
            // server.
            this.transientGraphicsServer = new TransientGraphicsServer(uiApp, viewTracker, options);
        }

        #region AxisSlider/Arrow
        /// <summary>
        ///   Add axis slider
        /// </summary>
        public void AddAxisSlider(XYZ origin, XYZ normalizedDirection, bool isOneSideArrow, ColorWithTransparency color = null, Transform transform = null,
            double? size = null, string objectKey = null, string groupName = null)
        {
            this.transientGraphicsServer.AddAxisSlider(origin, normalizedDirection, isOneSideArrow, color, transform, size, objectKey, groupName);
        }

        /// <summary>
        ///   Add arrow along <paramref name="curve" /> direction.
        /// </summary>
        public void AddArrow(Curve curve, Transform transform = null, string objectKey = null, string group = null)
        {
            // Unlike the other add methods, arrows take no color or size; the group name is passed
            // as the fourth argument.
            this.transientGraphicsServer.AddArrow(curve, transform, objectKey, group);
        }
        #endregion AxisSlider/Arrow

        #region XYZ
        public void Add(XYZ point)
        {
            // The typed nulls send this call to the six-parameter overload rather than back to
            // this one, leaving color, size, transform, key and group unset.
            this.Add(point, (ColorWithTransparency)null, default(double?), (Transform)null, (string)null, (string)null);
        }

        /// <summary>
        /// identifier and group fill the same positions that other overloads name objectKey and
        /// groupName.
        /// </summary>
        public void Add(XYZ point, ColorWithTransparency color = null, double? size = null, Transform transform = null, string identifier = null, string group = null)
        {
            this.transientGraphicsServer.Add(point, color, size, transform, identifier, group);
        }

        public void AddCubePoint(XYZ point, ColorWithTransparency color = null, double? size = null, Transform transform = null, string objectKey = null, string groupName = null)
        {
            this.transientGraphicsServer.AddCubePoint(point, color, size, transform, objectKey, groupName);
        }
        #endregion XYZ

        #region Curve
        public void Add(Curve curve)
        {
            this.Add(curve, (ColorWithTransparency)null, default(double?), (Transform)null, (string)null, (string)null);
        }

        public void Add(Curve curve, ColorWithTransparency color = null, double? size = null, Transform transform = null, string identifier = null, string groupId = null)
        {
            this.transientGraphicsServer.Add(curve, color, size, transform, identifier, groupId);
        }
        #endregion Curve

        #region Edge
        public void Add(Edge edge)
        {
            this.Add(edge, (ColorWithTransparency)null, default(double?), (Transform)null, (string)null, (string)null);
        }

        public void Add(Edge edge, ColorWithTransparency color = null, double? size = null, Transform transform = null, string objectKey = null, string groupName = null)
        {
            this.transientGraphicsServer.Add(edge, color, size, transform, objectKey, groupName);
        }
        #endregion Edge

        #region Element
        public void Add(Element element)
        {
            // Element overloads take no size, so only four nulls follow the element.
            this.Add(element, (ColorWithTransparency)null, (Transform)null, (string)null, (string)null);
        }
        public void Add(Element element, ColorWithTransparency color = null, Transform transform = null, string objectKey = null, string groupName = null)
        {
            this.transientGraphicsServer.Add(element, color, transform, objectKey, groupName);
        }
        #endregion Element

        #region Remove
        public bool Remove(XYZ point)
        {
            return this.transientGraphicsServer.Remove(point);
        }

        public bool Remove(Curve crv)
        {
            return this.transientGraphicsServer.Remove(crv);
        }

        public bool Remove(Element elem)
        {
            return this.transientGraphicsServer.Remove(elem);
        }

        /// <summary>
        /// Removes by the string given as identifier or objectKey when adding; the boolean comes
        /// straight from the server.
        /// </summary>
        public bool Remove(string key)
        {
            return this.transientGraphicsServer.Remove(key);
        }

        /// <summary>
        /// groupname matches the group argument given to any of the add methods.
        /// </summary>
        public bool RemoveGroup(string groupname)
        {
            return this.transientGraphicsServer.RemoveGroup(groupname);
        }
        #endregion Remove

        public void Clear()
        {
            this.transientGraphicsServer.Clear();
        }

        /// <summary>
        /// Disposes only the wrapped server, since the manager holds nothing else to release.
        /// </summary>
        public void Dispose()
        {
            this.transientGraphicsServer.Dispose();
        }
    }
}
