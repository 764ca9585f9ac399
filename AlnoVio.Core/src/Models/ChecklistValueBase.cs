using System;
using AlnoVio.Core.Services;

namespace AlnoVio.Core.Models
{
    /// <summary>
    /// What the answer types share: the attachments and whether a stored answer existed when the
    /// value was built. N/A is stored as SettingsKeys.SerializedNa ("USERSELECTEDNA").
    /// </summary>
    public abstract class ChecklistValueBase : IChecklistValue
    {
        protected ChecklistValueBase(string raw)
        {
            RawValue = raw;
        }

        /// <summary>
        /// The stored text the value was built from; null for a new answer.
        /// </summary>
        protected string RawValue { get; }

        public abstract string SerializedValue { get; }
        public abstract string DisplayValue { get; }
        public abstract InSpecStatus IsInSpec { get; }
        public abstract bool IsInputNA { get; }

        public bool? HasPreviousValue => string.IsNullOrEmpty(RawValue) ? (bool?)null : true;

        public string AddTextBlob { get; set; }
        public string AddPhotoId { get; set; }

        protected static bool IsSerializedNa(string raw)
        {
            return raw == SettingsKeys.SerializedNa;
        }

        /// <summary>
        /// The N/A number (867530.9) is written in the unit at hand, Fahrenheit or Celsius.
        /// </summary>
        protected static bool IsNaNumber(double value)
        {
            return Math.Abs(value - SettingsKeys.JennyDouble) < 0.05;
        }
    }
}
