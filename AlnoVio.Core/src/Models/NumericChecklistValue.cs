/*
 * Parses the raw answer once in the constructor, and every later property works from the parsed
 * Value. A raw value that is N/A or not a number leaves Value as the N/A number or null. IsInSpec,
 * SerializedValue and DisplayValue each test for N/A before the limits or formatting apply.
 */
using System.Globalization;
using AlnoVio.Core.Resources;
using AlnoVio.Core.Services;

namespace AlnoVio.Core.Models
{
    /// <summary>
    /// Number answer, stored in the invariant culture. Out of spec below the minimum or above the
    /// maximum; a missing limit does not apply. The N/A number 867530.9 is N/A.
    /// </summary>
    public class NumericChecklistValue : ChecklistValueBase
    {
        readonly double? _minimum;
        readonly double? _maximum;

        public NumericChecklistValue(string raw, double? minimum, double? maximum) : base(raw)
        {
            _minimum = minimum;
            _maximum = maximum;

            // The N/A check comes before parsing, so the serialized N/A text becomes the N/A
            // number instead of failing to parse.
            if (IsSerializedNa(raw))
            {
                Value = SettingsKeys.JennyDouble;
            }
            else if (double.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var value))
            {
                // A raw value that does not parse leaves Value null, which counts as in spec and
                // serializes to null.
                Value = value;
            }
        }

        public double? Value { get; set; }

        public double? Minimum => _minimum;

        public double? Maximum => _maximum;

        public override bool IsInputNA => Value.HasValue && IsNaNumber(Value.Value);

        public override InSpecStatus IsInSpec
        {
            get
            {
                // An empty or N/A answer is never judged against the limits.
                if (!Value.HasValue || IsInputNA)
                    return InSpecStatus.InSpec;

                // The limits are exclusive of their ends: with minimum 2 and maximum 8, both 2 and
                // 8 are in spec and 8.1 is out.
                if (_minimum.HasValue && Value.Value < _minimum.Value)
                    return InSpecStatus.OutOfSpec;

                if (_maximum.HasValue && Value.Value > _maximum.Value)
                    return InSpecStatus.OutOfSpec;

                return InSpecStatus.InSpec;
            }
        }

        public override string SerializedValue
        {
            get
            {
                if (IsInputNA)
                    return SettingsKeys.SerializedNa;

                // Serializing uses the invariant culture so the stored text parses back the same
                // way in the constructor.
                return Value?.ToString(CultureInfo.InvariantCulture);
            }
        }

        public override string DisplayValue
        {
            get
            {
                if (IsInputNA)
                    return AppResources.DataEntryNA;

                // The display uses the current culture, so it can show a decimal comma while the
                // stored value keeps a point.
                return Value?.ToString();
            }
        }
    }
}
