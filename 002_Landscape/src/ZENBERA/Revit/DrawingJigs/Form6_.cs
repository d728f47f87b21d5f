/*
 * Provides an abstract disposable base that owns a JigRenderer, together with display options
 * whose curve color defaults to 255, 102, 5 with alpha 0. The base creates the renderer in its
 * constructor, passing the given options or null. It forwards curve replacements to the renderer
 * and disposes the renderer along with itself.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZENBERA.Revit.DrawingJigs
{
    abstract class DrawingJigBase : IDisposable
    {
        JigRenderer renderer;

        /// <summary>
        /// Reads through to the renderer on every access.
        /// </summary>
        public ObservableCollection<Curve> Curves { get => renderer.Curves; }

        /// <summary>
        /// Constructor to use default drawing jig display option.
        /// </summary>
        public DrawingJigBase(UIApplication uiapp)
        {
            Init(uiapp, null);
        }

        public DrawingJigBase(UIApplication uiapp, DrawingJigDisplayOptions options)
        {
            Init(uiapp, options);
        }

        void Init(UIApplication uiapp, DrawingJigDisplayOptions options)
        {
            renderer = new JigRenderer(uiapp, options);
        }

        public void SetNewCurves(IEnumerable<Curve> curves)
        {
            renderer.SetNewCurves(curves);
        }

        public void SetNewCurve(Curve curve)
        {
            renderer.SetNewCurves(new Curve[] { curve });
        }

        #region IDisposable

        /// <summary>
        /// Dispose resource held by this instance.
        /// </summary>
        public virtual void Dispose()
        {
            renderer?.Dispose();
        }

        #endregion IDisposable
    }

    public class DrawingJigDisplayOptions
    {
        const byte alpha = 0;

        #region Properties

        public uint Red { get; } = 255;

        public uint Green { get; } = 102;

        public uint Blue { get; } = 5;

        ColorWithTransparency _CurveColorWithTransparency;
        /// <summary>
        /// Built from Red, Green and Blue on first read and cached afterwards, so it reflects the
        /// constructor's values.
        /// </summary>
        public ColorWithTransparency CurveColorWithTransparency
        { get => _CurveColorWithTransparency ?? (_CurveColorWithTransparency = new ColorWithTransparency(Red, Green, Blue, alpha)); private set => _CurveColorWithTransparency = value; }

        #endregion Properties

        #region Constructors

        public DrawingJigDisplayOptions() { }

        /// <summary>
        /// A call with no arguments binds to the parameterless constructor. These defaults match
        /// the property initializers, so both constructors yield 255, 102, 5.
        /// </summary>
        public DrawingJigDisplayOptions(uint red = 255, uint green = 102, uint blue = 5)
        {
            Red = red;
            Green = green;
            Blue = blue;
        }

        #endregion Constructors
    }
}
