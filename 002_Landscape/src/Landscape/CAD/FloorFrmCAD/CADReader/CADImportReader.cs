/*
 * Collects the curves inside CAD imports by driving the Revit user interface: each import id is
 * popped from a stack and selected, "Partial Explode" is pressed through window automation, the
 * detail curves the explosion adds are captured from DocumentChanged, and then Undo is pressed to
 * roll the explosion back. The work runs as a state machine advanced on the Idling event, one step
 * per idle pass. StartExploding sets State1; the next pass explodes and moves to State2; the pass
 * after that undoes, then either starts the next import or unsubscribes and hands the collected
 * curves to the callback.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI.Events;
using DA.WPF;
using Shared_WindowAutomation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Automation;
using System.Windows.Threading;

namespace Landscape.CAD.FloorFrmCAD.CADReader
{
    internal class CADImportReader : ICADReader
    {
        /// <summary>
        /// None makes the idle handler do nothing, State1 means an explosion is pending and State2
        /// means an undo is pending.
        /// </summary>
        private EnumReaderStates readerState;
        private readonly WindowAutomationWrapper windowAutomation;
        /// <summary>
        /// Stack order reverses the input: for ids A, B, C the stack constructor pushes them in
        /// that order, so C is exploded first.
        /// </summary>
        private readonly Stack<ElementId> stack;
        private readonly RevitContext rvtState;
        private readonly ProgressInformation progress;
        private bool isWorking;
        /// <summary>
        /// Accumulates curves across every import; the callback receives this list itself.
        /// </summary>
        private List<CADCurve> GeneratedCurves { get; set; }
        private Action<IEnumerable<CADCurve>> callback { get; set; }

        public CADImportReader(RevitContext currentState,
            IEnumerable<ElementId> CADImportInstances,
            ProgressInformation progress = null)
        {
            rvtState = currentState;
            this.progress = progress;
            GeneratedCurves = new List<CADCurve>();
            readerState = EnumReaderStates.None;
            windowAutomation = new WindowAutomationWrapper(Autodesk.Windows.ComponentManager.ApplicationWindow);
            stack = new Stack<ElementId>(CADImportInstances);
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            isWorking = false;
        }

        /// <summary>
        /// Returns at once; the curves arrive through the callback on a later idle pass.
        /// </summary>
        public void GetAllCurves(Action<IEnumerable<CADCurve>> callback)
        {
            this.callback = callback;
            rvtState.UIApplication.Idling += Uiapp_Idling;
            StartExploding();
        }

        private void StartExploding()
        {
            // Needs at least one id left on the stack.
            var item = stack.Pop();
            this.progress?.UpdateProgress(
            $"Getting curves from import CAD [{item}]");
            // The Partial Explode command acts on the current selection, so the import must be
            // selected first.
            rvtState.UIDocument.Selection.SetElementIds(new[] { item });
            this.readerState = EnumReaderStates.State1;
        }

        private void Uiapp_Idling(object sender, IdlingEventArgs e)
        {
            // While a step is in progress, an idle pass returns without acting.
            if (isWorking) { return; }
            var uiapp = sender as Autodesk.Revit.UI.UIApplication;

            switch (this.readerState)
            {
                case EnumReaderStates.State1:
                    try
                    {
                        this.isWorking = true;
                        Thread.Sleep(1000);
                        // Removing before adding keeps a single subscription, even though State1
                        // runs once for every import.
                        uiapp.Application.DocumentChanged -= Application_DocumentChanged;
                        uiapp.Application.DocumentChanged += Application_DocumentChanged;
                        this.windowAutomation.PressAButton("Partial Explode");
                        this.readerState = EnumReaderStates.State2;
                        return;
                    }
                    catch (Exception)
                    {
                        // On failure, both handlers are detached and the state is reset, so
                        // processing stops, the remaining ids stay on the stack and the callback
                        // is not called.
                        uiapp.Application.DocumentChanged -= Application_DocumentChanged;
                        uiapp.Idling -= Uiapp_Idling;
                        this.readerState = EnumReaderStates.None;
                        return;
                    }
                    finally
                    {
                        // Runs even after the return above, so the flag is always cleared.
                        this.isWorking = false;
                    }

                case EnumReaderStates.State2:
                    try
                    {
                        this.isWorking = true;
                        Thread.Sleep(1000);
                        // Undo rolls back the explosion; the curves it added are already in
                        // GeneratedCurves.
                        this.windowAutomation.InvokeElement(this.windowAutomation.FindControlByName(
                            "Undo",
                            ControlType.Button,
                            new PropertyCondition(
                                AutomationElement.AutomationIdProperty,
                                "ID_Undo_HistoryButtonExecute")));
                        return;
                    }
                    catch
                    {
                        return;
                    }
                    finally
                    {
                        // This block runs whether the Undo click succeeded or threw, so a failed
                        // undo still moves on to the next import or finishes.
                        this.readerState = EnumReaderStates.None;
                        this.isWorking = false;

                        if (stack.Count == 0)
                        {
                            uiapp.Idling -= Uiapp_Idling;
                            this.callback?.Invoke(GeneratedCurves);
                        }
                        else
                        {
                            StartExploding();
                        }
                    }

                default:
                    {
                        break;
                    }
            }
        }

        /// <summary>
        /// Receives the changes made by each explosion and records the curves they add.
        /// </summary>
        private void Application_DocumentChanged(object sender, DocumentChangedEventArgs e)
        {
            var app = sender as Autodesk.Revit.ApplicationServices.Application;
            // Once the last id has been popped, the handler detaches itself but still processes
            // the current event, so the last import's curves are kept.
            if (stack.Count == 0)
            {
                app.DocumentChanged -= Application_DocumentChanged;
            }

            GeneratedCurves.AddRange(
                GetCADCurves(
                e.GetDocument(),
                e.GetAddedElementIds()));

            this.progress?.
                UpdateProgress($"{GeneratedCurves.Count}");
        }

        /// <summary>
        /// Keeps only detail curves that have geometry and a non-blank line style name, which
        /// becomes the layer. For example, three added ids of which one is a text note, one a
        /// detail curve with no style name and one a styled detail curve give a single CADCurve.
        /// </summary>
        private List<CADCurve> GetCADCurves(Document doc, ICollection<ElementId> ids)
        {
            var res = ids
                .Select(id =>
                {
                    var entity = doc.
                        GetElement(id) as DetailCurve;
                    if (entity?.GeometryCurve != null)
                    {
                        var layer = entity.LineStyle?.Name;
                        if (!string.IsNullOrWhiteSpace(layer))
                        {
                            return new CADCurve
                            {
                                Curve = entity.GeometryCurve,
                                Layer = layer
                            };
                        }
                    }

                    return null;
                })?
                .Where(x => x != null)?
                .ToList();

            return res;
        }
    }
}
