/*
 * Pairs a built-in category with a display name and an IsSelected flag that raises change
 * notifications through ObservableObject, so bound controls update when it changes.
 */
using Autodesk.Revit.DB;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Landscape.DrapeFamily.Models
{
    internal class BuiltInCategoryWrapper: ObservableObject
    {
        public BuiltInCategory BuiltInCategory { get; set; }
        public string Name { get; set; }
        public bool IsSelected 
        { 
            get => _IsSelected; 
            set => SetProperty(ref _IsSelected, value); 
        }
        /// <summary>
        /// Starts true, so every wrapped category begins selected.
        /// </summary>
        private bool _IsSelected = true;

        public BuiltInCategoryWrapper(BuiltInCategory builtInCategory, string name)
        {
            BuiltInCategory = builtInCategory;
            Name = name;
        }
    }
}
