using System;
using System.IO;
using System.Runtime.CompilerServices;
using AlnoVio.Core.Data;
using AlnoVio.Core.Helpers;
using AlnoVio.Stubs;
using AlnoVio.Stubs.ApiServer;
using Android.App;

// The data folder, the database and the Forms platform are process-wide, so test classes don't run side by side.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace AlnoVio.Tests
{
    /// <summary>
    /// What the Android host gives the app before any test runs: one data folder for the run (the
    /// database opens there once), SQLite's native library, and the Forms platform of the Android
    /// stand-in. On Android TimeZoneInfo.Local's DisplayName is the tz database id that TimeHelper
    /// looks up; on this machine the id is in TimeZoneInfo.Local.Id, so TimeHelper is pointed at it.
    /// The server replacement's NTP answer on 127.0.0.1:123 stands for the time server the app's
    /// clock check asks (ApiBaseUrlOverride points it here) for the whole run.
    /// </summary>
    static class TestHost
    {
        public static readonly string DataDir = Path.Combine(Path.GetTempPath(), "alnovio-tests-" + Guid.NewGuid().ToString("N"));

        static NtpResponder Ntp;

        [ModuleInitializer]
        internal static void Init()
        {
            Environment.SetEnvironmentVariable(AppDataFolder.EnvironmentVariable, DataDir);
            TimeHelper.SetSystemTimeZoneResolver(() => TimeZoneInfo.Local.Id);
            SQLitePCL.Batteries.Init();
            _ = DatabaseConnections.Connection;
            Xamarin.Forms.Forms.Init(AndroidHost.Application, null);
            Ntp = NtpResponder.TryStart(123, _ => { });
        }
    }
}
