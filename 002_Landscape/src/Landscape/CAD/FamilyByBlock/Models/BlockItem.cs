/*
 * Holds one row of block-to-family settings: a block name pattern, the family type to place, a
 * rotation flag, a correction angle in degrees and an XY correction offset. The offsets are stored
 * in internal units in private fields, and those fields are what JSON serialization writes, while
 * the public CorrectionX and CorrectionY properties convert through an optional unit converter for
 * display. The family type is persisted only by its UniqueId, because the FamilySymbol object
 * itself is excluded from serialization. Every setter raises a property-change notification so
 * bound UI stays in sync.
 */
using Autodesk.Revit.DB;
using DA.WPF;
using Landscape.Common;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;

namespace Landscape.CAD.FamilyByBlock.Models
{
    internal class BlockItem : BaseViewModel
    {
        /// <summary>
        /// Optional converter. While it is null, the correction properties read and write the raw
        /// internal values unchanged.
        /// </summary>
        IUnitConverter unitConverter;
        private string _BlockName;

        [NotEmpty(ErrorMessage = "Enter block name")]
        public string BlockName
        {
            get
            {
                return _BlockName;
            }
            set
            {
                _BlockName = value;
                OnPropertyChanged("BlockName");
            }
        }
        private string _FamilyType;

        [NotEmpty]
        public string FamilySymbolGUID
        {
            get
            {
                return _FamilyType;
            }
            set
            {
                _FamilyType = value;
                OnPropertyChanged("FamilySymbolGUID");
            }
        }

        private FamilySymbol _FamilySymbol;


        [JsonIgnore]
        [NotNull(ErrorMessage = "Select a family type")]
        public FamilySymbol FamilySymbol
        {
            get
            {
                return _FamilySymbol;
            }
            set
            {
                _FamilySymbol = value;
                OnPropertyChanged("FamilySymbol");
                // Keeps the persisted id in step with the chosen symbol. A null symbol stores an
                // empty string, and after deserialization only this id survives for finding the
                // type again.
                FamilySymbolGUID = value == null ? string.Empty : value.UniqueId;
            }
        }

        private bool _IsRotate;

        public bool IsRotate
        {
            get
            {
                return _IsRotate;
            }
            set
            {
                _IsRotate = value;
                OnPropertyChanged("IsRotate");
            }
        }

        private double _CorrectionAngle;

        public double CorrectionAngle
        {
            get
            {
                return _CorrectionAngle;
            }
            set
            {
                _CorrectionAngle = value;
                OnPropertyChanged("CorrectionAngle");
            }
        }
        public void SetUnitConverter(IUnitConverter converter)
        {
            unitConverter = converter;
        }

        /// <summary>
        /// Serialized despite being private, so saved settings keep the internal-unit value
        /// whatever display unit was active when they were saved.
        /// </summary>
        [JsonProperty]
        private double _CorrectionX;
        /// <summary>
        /// Excluded from JSON so the converted display value is never saved in place of the
        /// internal one.
        /// </summary>
        [JsonIgnore]
        public double CorrectionX
        {
            get
            {
                // The converter should be set before the UI writes values. For example, entering
                // 100 with no converter stores 100 raw, and attaching a converter later
                // reinterprets that stored 100 as an internal length.
                if (unitConverter != null)
                {
                    return unitConverter.LengthFromInternal(_CorrectionX);
                }
                else
                {
                    return _CorrectionX;
                }
            }
            set
            {
                if (unitConverter != null)
                {
                    _CorrectionX = unitConverter.LengthToInternal(value);
                }
                else
                {
                    _CorrectionX = value;
                }
                OnPropertyChanged("CorrectionX");
            }
        }

        [JsonProperty]
        private double _CorrectionY;
        [JsonIgnore]
        public double CorrectionY
        {
            get
            {
                if (unitConverter != null)
                {
                    return unitConverter.LengthFromInternal(_CorrectionY);
                }
                else
                {
                    return _CorrectionY;
                }
            }
            set
            {
                if (unitConverter != null)
                {
                    _CorrectionY = unitConverter.LengthToInternal(value);
                }
                else
                {
                    _CorrectionY = value;
                }
                OnPropertyChanged("CorrectionY");
            }
        }
        /// <summary>
        /// Gives the placement code the raw internal values, so placement does not depend on
        /// whether a converter is attached.
        /// </summary>
        public double GetInternalCorrectionX()
        {
            return _CorrectionX;
        }
        public double GetInternalCorrectionY()
        {
            return _CorrectionY;
        }
    }


}
