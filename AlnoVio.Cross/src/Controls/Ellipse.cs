/*
 * Defines a BoxView subclass whose empty constructor adds no behavior of its own.
 */
using Xamarin.Forms;

namespace AlnoVio.Cross.Controls
{
    public class Ellipse : BoxView
    {
        public Ellipse()
        {
        }
    }
}
