using System;
using System.Runtime.CompilerServices;
using AlnoVio.Core.Helpers;

namespace AlnoVio.Tests
{
    /// <summary>
    /// What the Android host gives the app before any test runs: on Android TimeZoneInfo.Local's
    /// DisplayName is the tz database id that TimeHelper looks up; on this machine the id is in
    /// TimeZoneInfo.Local.Id, so TimeHelper is pointed at it.
    /// </summary>
    static class TestHost
    {
        [ModuleInitializer]
        internal static void Init()
        {
            TimeHelper.SetSystemTimeZoneResolver(() => TimeZoneInfo.Local.Id);
        }
    }
}
