/*
 * Event data carrying a Xamarin.Forms page and whether it is shown modally, which defaults to
 * false.
 */
using System;
using Xamarin.Forms;

namespace AlnoVio.Cross
{

    public class StackArgs : EventArgs
    {
        public Page Page { get; set; }
        public bool Modal { get; set; }
        public StackArgs(Page p, bool modal = false)
        {
            Page = p;
            Modal = modal;
        }
    }
}
