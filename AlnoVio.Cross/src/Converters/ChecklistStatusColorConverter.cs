/*
 * Gives the base EnumToColorConverter a color table keyed by checklist status names written as
 * string literals rather than taken from an enum.
 */
using AlnoVio.Core;
using AlnoVio.Cross.Shared;
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace AlnoVio.Cross.Converters
{
    public class ChecklistStatusColorConverter : EnumToColorConverter
    {
        /// <summary>
        /// Built lazily on first Map access and shared across instances; Completed and
        /// CompletedAndSynced both map to success, while New and Unknown both map to neutral.
        /// </summary>
        private static Dictionary<String, Color> map;

        protected override Dictionary<String, Color> Map
        {
            get
            {
                if (map == null)
                {
                    map = new Dictionary<String, Color>
                    {
                        { "New", Colors.StatusNeutralColor },
                        { "Partial", Colors.StatusPartialColor },
                        { "Missed", Colors.StatusFailureColor },
                        { "Completed", Colors.StatusSuccessColor },
                        { "CompletedAndSynced", Colors.StatusSuccessColor },
                        { "Unknown", Colors.StatusNeutralColor },
                    };
                }
                return map;
            }
        }
    }
}
