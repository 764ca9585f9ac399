using System;
using System.Collections.Generic;
using AlnoVio.Core.Models;

namespace AlnoVio.Core.Services.RensaZaApi.ResponseModels
{
    /// <summary>
    /// Translations of one text, keyed by locale, for example { "es": "Cocina", "de": "Küche" }.
    /// </summary>
    public class ApiLanguageStrings : Dictionary<string, string>
    {
        /// <summary>
        /// One local string per translation, made by the factory; the list can be added to.
        /// </summary>
        public IList<T> GetLocalTextValues<T>(Func<T> factory) where T : ILocalString
        {
            var values = new List<T>();
            foreach (var translation in this)
            {
                var value = factory();
                value.Locale = translation.Key;
                value.Value = translation.Value;
                values.Add(value);
            }
            return values;
        }
    }
}
