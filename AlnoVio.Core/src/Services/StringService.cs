/*
 * Looks up a localized string by resource name from AppResources, building a new ResourceManager
 * on every call.
 */
using System.Resources;
using AlnoVio.Core.Resources;

namespace AlnoVio.Core.Services
{
    public class StringService : IStringService
    {
        public string GetString(string resourceName)
        {
            ResourceManager resourceManager = new ResourceManager(typeof(AppResources));
            return resourceManager?.GetString(resourceName);
        }
    }
}
