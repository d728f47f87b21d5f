/*
 * View model for a dialog that only records choices. CMD_Select and CMD_SelectAll both close it
 * with a true result and differ only in the value they leave in IsUpdateAll, while CMD_Cancel
 * closes it with false. No code here fills SelectedElements or reads the document fields.
 */
using System.Collections.Generic;

using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB;

using DA.Common;
using DA.Common.SavedSettings;

namespace Landscape.FloorByTopo.UI
{
    public class FloorFrmTopoUpdateWindowVM : BaseViewModel
    {
        private ExternalCommandData _commandData;
        private Document _doc;
        private UIDocument _uidoc;

        private bool _IsDeleteFloor;
        /// <summary>
        /// Raises a change notification so bindings to IsDeleteFloor refresh.
        /// </summary>
        public bool IsDeleteFloor { get => _IsDeleteFloor; set { _IsDeleteFloor = value; OnPropertyChanged("IsDeleteFloor"); } }

        /// <summary>
        /// Plain auto-property with no change notification; only the two select commands set it,
        /// each just before closing.
        /// </summary>
        public bool IsUpdateAll { get; set; } = false;

        public List<Floor> SelectedElements { get; set; }

        public System.Windows.Input.ICommand CMD_Select { get; set; }
        public System.Windows.Input.ICommand CMD_SelectAll { get; set; }
        public System.Windows.Input.ICommand CMD_Cancel { get; set; }

        public FloorFrmTopoUpdateWindowVM(ExternalCommandData commandData)
        {
            this._commandData = commandData;
            _uidoc = _commandData.Application.ActiveUIDocument;
            _doc = _uidoc.Document;

            this.CMD_Select =
                new RelayCommand<System.Windows.Window>(p => p != null, p =>
                {
                    // Reset to false explicitly, so a value left over from an earlier command
                    // cannot carry over.
                    this.IsUpdateAll = false;

                    p.DialogResult = true;

                    p.Close();
                });

            this.CMD_SelectAll =
               new RelayCommand<System.Windows.Window>(p => p != null, p =>
               {
                   this.IsUpdateAll = true;

                   p.DialogResult = true;

                   p.Close();
               });

            this.CMD_Cancel =
                new RelayCommand<System.Windows.Window>(p => p != null, p =>
                {
                    p.DialogResult = false;

                    p.Close();
                });
        }
    }
}
