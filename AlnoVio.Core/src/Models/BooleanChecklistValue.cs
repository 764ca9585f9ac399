/*
 * Turns a stored yes/no answer into a nullable bool plus an answered flag, and back into stored
 * and display text. The three states are unanswered, N/A (answered with no value) and yes or no;
 * IsInSpec, SerializedValue and DisplayValue all read from these two fields.
 */
using System;
using AlnoVio.Core.Resources;
using AlnoVio.Core.Services;

namespace AlnoVio.Core.Models
{
    /// <summary>
    /// Yes/no answer, stored as "1" or "0". Yes is in spec unless the item is reversed, where No
    /// is. A null Value set by the user (or read from a stored N/A, also the older "-1") is N/A.
    /// </summary>
    public class BooleanChecklistValue : ChecklistValueBase
    {
        readonly bool _reversed;
        bool? _value;
        bool _answered;

        public BooleanChecklistValue(string raw, bool reversed) : base(raw)
        {
            _reversed = reversed;

            // Both N/A markers are accepted on read, but SerializedValue writes only SerializedNa,
            // so a value loaded from SerializedNaV2 is saved back as SerializedNa.
            if (IsSerializedNa(raw) || raw == SettingsKeys.SerializedNaV2)
            {
                _answered = true;
            }
            else if (!string.IsNullOrEmpty(raw))
            {
                _value = Parse(raw);
                // Text that parses to nothing leaves the answer unanswered, not N/A.
                _answered = _value.HasValue;
            }
        }

        public bool? Value
        {
            get { return _value; }
            set
            {
                _value = value;
                _answered = true;
            }
        }

        public override bool IsInputNA => _answered && !_value.HasValue;

        public override InSpecStatus IsInSpec
        {
            get
            {
                if (!_value.HasValue)
                    return InSpecStatus.InSpec;

                // For example, Yes on a normal item gives true != false, which is in spec; Yes on
                // a reversed item gives true != true, which is false and out of spec.
                return _value.Value != _reversed ? InSpecStatus.InSpec : InSpecStatus.OutOfSpec;
            }
        }

        public override string SerializedValue
        {
            get
            {
                if (IsInputNA)
                    return SettingsKeys.SerializedNa;

                return _value.HasValue ? (_value.Value ? "1" : "0") : null;
            }
        }

        public override string DisplayValue
        {
            get
            {
                if (IsInputNA)
                    return AppResources.DataEntryNA;

                return _value.HasValue ? (_value.Value ? AppResources.DataEntryYes : AppResources.DataEntryNo) : null;
            }
        }

        static bool? Parse(string raw)
        {
            // After trimming, " YES " reads as true and "False" reaches bool.TryParse and reads as
            // false, while "2" gives null.
            var text = raw.Trim();
            if (text == "1" || text.Equals("yes", StringComparison.OrdinalIgnoreCase))
                return true;
            if (text == "0" || text.Equals("no", StringComparison.OrdinalIgnoreCase))
                return false;
            if (bool.TryParse(text, out var result))
                return result;
            return null;
        }
    }
}
