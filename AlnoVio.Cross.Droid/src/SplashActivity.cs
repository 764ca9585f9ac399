/*
 * A portrait splash activity whose OnCreate only starts MainActivity. NoHistory removes it from
 * the back stack once it leaves the screen, so pressing Back in MainActivity does not return here.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using AndroidX.AppCompat.App;

namespace AlnoVio.Cross.Droid
{
    [Activity(
        Label = "RensaZa"
        , Name = "com.cytalio.pan.SplashActivity"
        , Theme = "@style/MainTheme"
        , Icon = "@drawable/ic_launcher"
        , NoHistory = true
        , ScreenOrientation = ScreenOrientation.Portrait
        , LaunchMode = LaunchMode.SingleTop
        , Exported = true)]
    public class SplashActivity : AppCompatActivity
    {
        protected override void OnCreate(Android.OS.Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            Intent intent = new Intent(this, typeof(MainActivity));
            StartActivity(intent);
        }
    }
}
