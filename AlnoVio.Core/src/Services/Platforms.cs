namespace AlnoVio.Core.Services
{
    /// <summary>
    /// Platform names passed as the platform argument, for example to GetCredentials.
    /// </summary>
    public static class Platforms
    {
        public const string iOS = "iOS";
        public const string Android = "Android";
        public const string Uwp = "UWP";
    }
}
