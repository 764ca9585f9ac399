// Stand-in for the app's private data folder on the device: the one place that decides where PCLStorage's
// LocalStorage, the settings and the preferences live. The device program (--data DIR) and the tests set
// ALNOVIO_DATA_DIR; it is read on every use.
using System;
using System.IO;

namespace AlnoVio.Stubs
{
    public static class AppDataFolder
    {
        public const string EnvironmentVariable = "ALNOVIO_DATA_DIR";

        /// <summary>The data folder, created if missing.</summary>
        public static string Path
        {
            get
            {
                var path = Environment.GetEnvironmentVariable(EnvironmentVariable);
                if (string.IsNullOrEmpty(path))
                {
                    path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlnoVio");
                }
                Directory.CreateDirectory(path);
                return path;
            }
        }
    }
}
