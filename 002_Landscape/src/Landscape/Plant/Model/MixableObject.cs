/*
 * Base view model for items in a planting mix, holding a guid, name, two spacings and a randomize
 * value, with a change notification on every set. Spacings are kept in internal units and
 * converted through the injected UnitConverter on get and set. Only the internal fields are
 * written to JSON. Spacing validation compares display values against a static minimum that each
 * constructor recomputes in display units, and subclasses supply the plant items.
 */
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Landscape.Plant.Model
{
    public abstract class MixableObject : BaseViewModel
    {
        #region private binding values
        private string _Guid;
        private string _Name;
        [JsonProperty]
        private double _Spacing = 3.280839895013123;
        [JsonProperty]
        private double _SecondarySpacing = 3.280839895013123;
        private int _Randomize;
        #endregion private binding values

        #region public model bindings

        public string Guid
        {
            get => _Guid;
            set
            {
                _Guid = value;
                OnPropertyChanged(nameof(Guid));
            }
        }
        [NotEmpty]
        public string Name
        {
            get => _Name;
            set
            {
                _Name = value;
                OnPropertyChanged(nameof(Name));
            }
        }

        /// <summary>
        /// Ignored in JSON so the converted display value is not written; the _Spacing field
        /// carries the stored value instead.
        /// </summary>
        [JsonIgnore]
        [CustomValidation(typeof(MixableObject), nameof(ValidateSpacing))]
        public double Spacing
        {
            get => unitConverter.LengthFromInternal(_Spacing);
            set
            {
                _Spacing = unitConverter.LengthToInternal(value);
                OnPropertyChanged(nameof(Spacing));
            }
        }

        /// <summary>
        /// Raw internal-unit value for callers that must skip unit conversion.
        /// </summary>
        public double InternalSpacing
        {
            get => _Spacing;
        }

        [JsonIgnore]
        [CustomValidation(typeof(MixableObject), nameof(ValidateSpacing))]
        public double SecondarySpacing
        {
            get => unitConverter.LengthFromInternal(_SecondarySpacing);
            set
            {
                _SecondarySpacing = unitConverter.LengthToInternal(value);
                OnPropertyChanged(nameof(SecondarySpacing));
            }
        }

        public double InternalSecondarySpacing
        {
            get => _SecondarySpacing;
        }
        private const double internalMinSpacing = 0.32808398950131235;
        private readonly UnitConverter unitConverter;
        /// <summary>
        /// Static and shared by all instances: the most recently constructed object's converter
        /// decides the units that every ValidateSpacing call compares against.
        /// </summary>
        private static double minSpacing = 0.32808398950131235;

        public MixableObject(UnitConverter unitConverter)
        {
            this.unitConverter = unitConverter;
            minSpacing = unitConverter.LengthFromInternal(internalMinSpacing);
        }

        public static ValidationResult ValidateSpacing(double instance, ValidationContext validationContext)
        {
            // Written as a negated >= so that NaN, for which every comparison is false, is also
            // rejected.
            if (!(instance >= minSpacing))
            {
                return new ValidationResult($"Spacing must be at least 10cm");
            }

            return ValidationResult.Success;
        }

        public int Randomize
        {
            get => _Randomize;
            set
            {
                _Randomize = value;
                OnPropertyChanged(nameof(Randomize));
            }
        }

        #endregion public model bindings

        #region public method bindings
        public abstract IEnumerable<PlantItem> GetPlantItems();

        /// <summary>
        /// Virtual so subclasses can add checks beyond the attribute-based validation done by
        /// Validate.
        /// </summary>
        public virtual bool ValidatePlant()
        {
            return this.Validate();
        }
        #endregion public method bindings
    }
}
