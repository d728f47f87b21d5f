using DA.WPF.ViewModel;

using FluentValidation.Results;


namespace Landscape.CAD.FloorFrmCAD.Models;

/// <summary>
/// Xử lý data trước khi validation.
/// </summary>
public interface ICustomValidator
{
    /// <summary>
    /// Takes object, so implementations must cast instance to their own model type.
    /// </summary>
    ValidationResult Validate(object instance);
}
