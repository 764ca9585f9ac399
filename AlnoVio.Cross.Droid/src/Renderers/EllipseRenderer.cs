using AlnoVio.Core;
using AlnoVio.Cross.Controls;
using AlnoVio.Cross.Droid.Renderers;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(Ellipse), typeof(EllipseRenderer))]

namespace AlnoVio.Cross.Droid.Renderers
{
    /// <summary>
    /// Android control for the shared Ellipse element; the native fill colour tracks the element's
    /// Color property.
    /// </summary>
    public class EllipseRenderer : ViewRenderer<Ellipse, EllipseView>
    {

        /// <summary>
        /// Creates a native Android ellipse control.
        /// </summary>
        protected override void OnElementChanged(ElementChangedEventArgs<Ellipse> e)
        {
            // Base call comes first so Element refers to the new element before its colour is
            // read.
            base.OnElementChanged(e);

            // Create native control if we don't have one already

            if (Control == null)
            {
                // Initialize native/Droid version of control; then set fill color

                var ellipseView = new EllipseView(Context)
                {
                    FillColor = Element.Color.ToAndroid()
                };

                // Inform base class of the new control instance

                SetNativeControl(ellipseView);
            }
        }

        protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            // Only colour changes reach the native view; other property changes are left to the
            // base class.
            if ( e.PropertyName == Ellipse.ColorProperty.PropertyName )
            { 
                // Update native control with new color

                Control.FillColor = Element.Color.ToAndroid();
                // Setting FillColor alone does not trigger a redraw, so the view is invalidated to
                // repaint with the new colour.
                Control.Invalidate();
            }
        }
    }
}
