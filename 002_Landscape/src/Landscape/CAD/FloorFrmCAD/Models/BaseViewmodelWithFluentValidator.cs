/*
 * Gives view models property-change notifications and per-property error messages for data
 * binding, with the checks left to an assignable Validator.
 */
using FluentValidation;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Landscape.CAD.FloorFrmCAD.Models
{
    public abstract class BaseViewmodelWithFluentValidator : INotifyPropertyChanged, IDataErrorInfo
    {
        public ICustomValidator Validator { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public string Error => null;
        /// <summary>
        /// Each lookup runs the whole validator again and returns the first message whose property
        /// name matches exactly, or an empty string when Validator is null or nothing matches.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public string this[string columnName] =>
            Validator?.Validate(this).Errors.FirstOrDefault(x => x.PropertyName.Equals(columnName))?.ErrorMessage ?? string.Empty;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// With no argument, the calling property's name is filled in.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
