// Stand-in for the HtmlLabel.Forms.Plugin package: a Label whose Text holds HTML. Rendering the HTML is the
// renderer's job (the device program); the app uses only what Label has.
using Xamarin.Forms;

namespace LabelHtml.Forms.Plugin.Abstractions
{
    public class HtmlLabel : Label
    {
    }
}

namespace LabelHtml.Forms.Plugin.Droid
{
    public static class HtmlLabelRenderer
    {
        /// <summary>The package registers its Android renderer here; no renderer is needed.</summary>
        public static void Initialize()
        {
        }
    }
}
