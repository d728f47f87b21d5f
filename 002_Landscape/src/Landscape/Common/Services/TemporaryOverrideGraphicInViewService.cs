/*
 * Makes the given elements see-through in a view for as long as an instance is alive. The
 * constructor saves each element's current override and applies a copy with surface transparency
 * set, all in one committed transaction. ResetGraphicsOverride, also called by Dispose, writes the
 * saved overrides back in a second transaction and empties the store, so later calls do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Landscape.Common.Services {
    internal class TemporaryOverrideGraphicInViewService
    : IDisposable {

        private readonly View view;
        private List<(ElementId, OverrideGraphicSettings)> storedGraphicsOverride;
        /// <summary>
        /// Passed to SetSurfaceTransparency; it is 50 unless the caller gives another value.
        /// </summary>
        private readonly int surfaceTransparency;

        public TemporaryOverrideGraphicInViewService( View view, IEnumerable<Element> elements, int surfaceTransparency = 50 ) {
            this.view = view;
            this.surfaceTransparency = surfaceTransparency;

            SetGraphicsOverride( elements );
        }

        private void SetGraphicsOverride( IEnumerable<Element> elements ) {
            // The view's document must be able to start a new Transaction when the constructor
            // runs, because one is started and committed here.
            using( var t = new Transaction( view.Document, "Prepare Graphics" ) ) {
                t.Start();

                storedGraphicsOverride = elements
                    .Select( x => {
                        try {
                            var currentOverride = view.GetElementOverrides( x.Id );
                            // The copy keeps the element's other overrides and changes only the
                            // transparency.
                            var tempOverride = new OverrideGraphicSettings( currentOverride );
                            tempOverride.SetSurfaceTransparency( surfaceTransparency );
                            view.SetElementOverrides( x.Id, tempOverride );

                            return (x.Id, currentOverride);
                        }
                        catch( Exception ) {
                            // If an element's override cannot be read or set, this yields the
                            // default (null, null) tuple, which the filter below drops, so that
                            // element is not restored later.
                            return default;
                        }
                    } )
                    .Where( x => x.Id is not null || x.currentOverride is not null )
                    .ToList();

                t.Commit();
            }
        }

        public void ResetGraphicsOverride() {
            // When there is nothing to restore, or a reset has already run, no transaction is
            // opened.
            if( !( storedGraphicsOverride?.Count > 0 ) ) {
                return;
            }

            using( var t = new Transaction( view.Document, "Reset Graphics" ) ) {
                t.Start();

                foreach( (var Id, OverrideGraphicSettings currentOverride) in storedGraphicsOverride ) {
                    // A failure on one element is ignored so the remaining elements are still
                    // restored.
                    try {
                        view.SetElementOverrides( Id, currentOverride );
                    }
                    catch( Exception ) {
                    }
                }

                t.Commit();
            }

            // Clearing and nulling the list makes a second call, or a later Dispose, return early.
            storedGraphicsOverride.Clear();
            storedGraphicsOverride = null;
        }

        public void Dispose() {
            ResetGraphicsOverride();
        }
    }
}
