/*
 * Handles a typed temperature reading. The user's text is parsed in the system culture. Only a
 * decimal point and a leading sign are allowed, and a parsed number is stored as a Temperature in
 * the preferred unit before the value goes to the wizard. Validity and saving share the same
 * parse, so input that fails to parse is both invalid and left unsaved.
 */
using System.Threading.Tasks;
using AlnoVio.Core.Models;
using AlnoVio.Core.Services;
using System.Globalization;
using System;

namespace AlnoVio.Cross.ViewModels
{
    public class DataEntryManualTempViewModel : DataEntryViewModel<TemperatureChecklistValue>
    {
       private readonly ILocalizationService _localizationService;
        public string ValidRangeDescription
        {
            get
            {
                return DataValue?.ValidRangeDescription;
            }
        }

        /// <summary>
        /// Returns null while no wizard is attached, which also makes IsValid false at that point.
        /// </summary>
        double? EnteredValue
        {
            get
            {
                if (Wizard == null)
                    return null;

                var systemFormat = _localizationService.GetSystemCultureInfo(baseOnly: false);
                // No thousands separators, exponent or surrounding whitespace are accepted: "-3.5"
                // parses in an English culture, but "1,000" fails; in a comma-decimal culture
                // "-3,5" parses to -3.5.
                var result = double.TryParse(UserInput,
                                            (NumberStyles.AllowDecimalPoint |
                                                NumberStyles.AllowLeadingSign),
                                            systemFormat,
                                            out double value);
                return result ? value : (double?)null;
            }
        }

        public DataEntryManualTempViewModel(ILocalizationService localizationService, IFileSystemService fileSystemService)
        {
            _localizationService = localizationService;
            _fileSystemService = fileSystemService;
        }

        public override void Init(ChecklistItem item)
        {
            base.Init(item);
            // The range text comes from DataValue, which base.Init sets, so the notification is
            // raised after it.
            OnPropertyChanged(nameof(ValidRangeDescription));
        }

        public override bool IsValid
        {
            get
            {
                if (string.IsNullOrEmpty(UserInput))
                    return false;

                if (!EnteredValue.HasValue)
                    return false;

                return true;
            }
        }

        protected override async Task Save()
        {
            var value = EnteredValue;
            if (value.HasValue)
            {
                // When parsing fails, the existing Temperature on DataValue is left unchanged and
                // that value is saved.
                DataValue.Temperature = new Temperature(value.Value, Temperature.PreferredUnit);
            }
            if (Wizard != null)
                await Wizard.Save(DataValue);
        }
    }
}
