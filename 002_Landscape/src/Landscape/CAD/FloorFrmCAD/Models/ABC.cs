/*
 * The ABC constructor sets its Validator to a new ABCValidator, which is an AbstractValidator<ABC>
 * with an empty constructor.
 */
using FluentValidation;

namespace Landscape.CAD.FloorFrmCAD.Models
{
    public class ABC
    : BaseViewmodelWithFluentValidator
    {
        #region Methods

        public ABC()
        {
            Validator = new ABCValidator() as ICustomValidator;
        }
        #endregion

    }

    public class ABCValidator : AbstractValidator<ABC>
    {
        public ABCValidator()
        {
        }
    }
}
