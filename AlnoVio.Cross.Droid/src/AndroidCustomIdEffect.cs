/*
 * Registers an Android platform effect under the resolution group and effect names above. When
 * attached, it finds the element's CustomIdEffect and gives the native control a fixed Id chosen
 * by that effect's Type.
 */
using System;
using System.Linq;
using Android.Widget;
using AlnoVio.Cross;
using AlnoVio.Cross.Droid;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Button = Xamarin.Forms.Button;

[assembly: ResolutionGroupName("CustomRendererHandler")]
[assembly: ExportEffect(typeof(AlnoVio.Cross.Droid.AndroidCustomIdEffect), "CustomIdEffect")]

namespace AlnoVio.Cross.Droid
{
    public class AndroidCustomIdEffect : PlatformEffect
    {
        protected override void OnAttached()
        {
            // Only the first matching effect counts; if there is none, the null result skips
            // everything.
            var customEffect = (CustomIdEffect)Element.Effects.FirstOrDefault(e => e is CustomIdEffect);
            if (customEffect != null)
            {
                // Any other Type leaves the Id unchanged.
                switch (customEffect.Type)
                {
                    case CustomIdType.LoginButton:
                        Control.Id=2131230980;
                        break;
                    case CustomIdType.Password:
                        Control.Id=2131231126;
                        break;
                    case CustomIdType.Username:
                        Control.Id=2131231281;
                        break;
                }
            }
        }

        /// <summary>
        /// The assigned Id is not reset on detach.
        /// </summary>
        protected override void OnDetached()
        {
        }
    }
}
