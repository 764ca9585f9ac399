/*
 * Xamarin.Forms routing effect that passes a CustomIdType setting to a platform effect looked up
 * by name.
 */
using System;
using Xamarin.Forms;

namespace AlnoVio.Cross
{
    public class CustomIdEffect : RoutingEffect
    {
        public CustomIdType Type
        {
            get;
            set;
        }

        /// <summary>
        /// Xamarin.Forms resolves this id as group name plus effect name on each platform.
        /// </summary>
        public CustomIdEffect() : base("CustomRendererHandler.CustomIdEffect")
        {
        }
    }
}
