/*
 * Gives the base EnumToColorConverter a color table for the Pass, Fail and Unchecked item
 * statuses: success, failure and neutral colors.
 */
using AlnoVio.Core;
using AlnoVio.Cross.Shared;
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace AlnoVio.Cross.Converters
{
    public class ChecklistItemStatusColorConverter : EnumToColorConverter
    {
        /// <summary>
        /// Built once on first access and shared by all instances; keys come from the enum names
        /// via ToString, so renaming a member changes its key.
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
                        { ChecklistItemStatus.Pass.ToString(), Colors.StatusSuccessColor },
                        { ChecklistItemStatus.Fail.ToString(), Colors.StatusFailureColor },
                        { ChecklistItemStatus.Unchecked.ToString(), Colors.StatusNeutralColor }
                    };
                }
                return map;
            }
        }
    }
}
