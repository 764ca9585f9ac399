#nullable enable

namespace AlnoVio.Cross
{
    /// <summary>
    /// Note: Only some of the app elements will be tagged with CustomId's.
    /// These tags are important to allow us to interact with core forms elements such as entry fields while testing.
    /// </summary>
    public enum CustomIdType
    {
        /// <summary>
        /// Explicit values keep test identifiers stable; None is the zero default.
        /// </summary>
        None = 0,

        // Account page view components.
        Username = 1,
        Password = 2,
        LoginButton = 3
    }
}
