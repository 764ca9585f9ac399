using AlnoVio.Core.Data;

namespace AlnoVio.Core.Models
{
    /// <summary>
    /// Account-wide list behaviour. Null means the server did not set the option.
    /// </summary>
    public class GlobalListConfiguration : EntityBase
    {
        public bool? NoShowInSpec { get; set; }

        public bool? HideCompleted { get; set; }

        public bool? HideExpired { get; set; }

        public bool? AllowSkip { get; set; }

        public bool? AllowTextEntry { get; set; }

        public bool? ConfirmWhenIncomplete { get; set; }
    }
}
