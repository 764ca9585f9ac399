using System;

namespace AlnoVio.Core.Services
{
    /// <summary>
    /// A platform locale name such as "pt_BR" or "pt-BR", split into its parts; LanguageCode is
    /// the part before the separator ("pt").
    /// </summary>
    public class PlatformCulture
    {
        public PlatformCulture(string platformCultureString)
        {
            if (string.IsNullOrEmpty(platformCultureString))
                throw new ArgumentException("A culture name is required", nameof(platformCultureString));

            LanguageCode = platformCultureString.Replace("_", "-").Split('-')[0];
        }

        public string LanguageCode { get; }
    }
}
