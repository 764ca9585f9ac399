using Android.Content;
using Android.Database.Sqlite;
using Android.Net;

namespace AlnoVio.Cross.Droid.Helpers
{
    /// <summary>
    /// Opens the existing "chempit" database at version 18 only to read it; the helper never
    /// creates or migrates its schema.
    /// </summary>
    public class LegacyDataHelper : SQLiteOpenHelper
    {
        private const string LegacyDatabaseName = "chempit";
        /// <summary>
        /// If the file on disk is at a lower version, OnUpgrade runs and does nothing, and the
        /// stored version is then raised to 18.
        /// </summary>
        private const int LegacyDatabaseVersion = 18;

        public LegacyDataHelper(Context context) : base(context, LegacyDatabaseName, null, LegacyDatabaseVersion)
        {
        }

        public override void OnCreate(SQLiteDatabase db)
        {
            //Nothing - no tables need to be created, Android will never create these tables.
        }

        public override void OnUpgrade(SQLiteDatabase db, int oldVersion, int newVersion)
        {
            //Nothing - this upgrade should never take place.
        }
    }
}
