/*
 * Filters an attached Entry's input: each text change is checked by
 * NumberUtility.IsValidOrPartialDecimal, and any rejected change is reverted.
 */
#nullable enable

namespace AlnoVio.Cross.Behaviors
{
    using AlnoVio.Core.Utility;
    using Xamarin.Forms;

    //https://stackoverflow.com/questions/31941710/allow-only-numbers-and-decimal-in-a-xamarin-forms-entry
    public class NumericEntryBehavior : Behavior<Entry>
    {
        protected override void OnAttachedTo(Entry entry)
        {
            entry.TextChanged += OnEntryTextChanged;
            base.OnAttachedTo(entry);
        }

        protected override void OnDetachingFrom(Entry entry)
        {
            // Removing the subscription on detach stops the entry from being filtered once the
            // behavior is removed.
            entry.TextChanged -= OnEntryTextChanged;
            base.OnDetachingFrom(entry);
        }

        private static void OnEntryTextChanged(object sender, TextChangedEventArgs textChangedEventArgs)
        {
            // Writing OldTextValue back raises TextChanged again, so the restored text goes
            // through this same check.
            if (!NumberUtility.IsValidOrPartialDecimal(textChangedEventArgs.NewTextValue))
            {
                ((Entry)sender).Text = textChangedEventArgs.OldTextValue;
            }
        }
    }
}
