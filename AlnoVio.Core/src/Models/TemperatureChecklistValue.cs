using AlnoVio.Core.Resources;
using AlnoVio.Core.Services;

namespace AlnoVio.Core.Models
{
    /// <summary>
    /// Temperature answer (manual or probe), stored in Fahrenheit. Below the minimum is BelowSpec,
    /// above the maximum AboveSpec; a missing limit does not apply. The N/A temperature 867530.9
    /// (in either unit) is N/A.
    /// </summary>
    public class TemperatureChecklistValue : ChecklistValueBase
    {
        public TemperatureChecklistValue(Temperature value, Temperature minimum, Temperature maximum, string addPhoto, string addText)
            : base(value?.Serialized)
        {
            Temperature = value;
            Minimum = minimum;
            Maximum = maximum;
            AddPhotoId = addPhoto;
            AddTextBlob = addText;
        }

        public Temperature Temperature { get; set; }

        public Temperature Minimum { get; set; }

        public Temperature Maximum { get; set; }

        public override bool IsInputNA =>
            Temperature != null && (IsNaNumber(Temperature.Fahrenheit.Degrees) || IsNaNumber(Temperature.Celsius.Degrees));

        public override InSpecStatus IsInSpec
        {
            get
            {
                if (Temperature == null || IsInputNA)
                    return InSpecStatus.InSpec;

                var degrees = Temperature.Fahrenheit.Degrees;

                if (Minimum != null && degrees < Minimum.Fahrenheit.Degrees)
                    return InSpecStatus.BelowSpec;

                if (Maximum != null && degrees > Maximum.Fahrenheit.Degrees)
                    return InSpecStatus.AboveSpec;

                return InSpecStatus.InSpec;
            }
        }

        public override string SerializedValue
        {
            get
            {
                if (IsInputNA)
                    return SettingsKeys.SerializedNa;

                return Temperature?.Serialized;
            }
        }

        public override string DisplayValue
        {
            get
            {
                if (IsInputNA)
                    return AppResources.DataEntryNA;

                return Temperature?.As(Models.Temperature.PreferredUnit).ToString();
            }
        }

        /// <summary>
        /// For example "Allowed value range is 32°F - 41°F", in the preferred unit; a missing
        /// limit shows the placeholder.
        /// </summary>
        public string ValidRangeDescription
        {
            get
            {
                var missing = AppResources.MissingTempLimitPlaceholder;
                var min = Minimum?.As(Models.Temperature.PreferredUnit).ToString() ?? missing;
                var max = Maximum?.As(Models.Temperature.PreferredUnit).ToString() ?? missing;
                return string.Format(AppResources.AllowedValueRangeFormat, min, max);
            }
        }
    }
}
