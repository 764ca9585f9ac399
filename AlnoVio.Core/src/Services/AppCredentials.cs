namespace AlnoVio.Core.Services
{
    /// <summary>
    /// Credentials necessary to log into the application.
    /// </summary>
    public class AppCredentials
    {
        /// <summary>
        /// Username
        /// </summary>
        public string Username { get; set; }

        /// <summary>
        /// Password
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public AppCredentials(string username, string password)
        {
            Username = username; Password = password;
        }

        /// <summary>
        /// Are these credentials valid?
        /// </summary>
        public bool Valid()
        {
            // Only null or empty fails. A whitespace-only username or password still counts as
            // filled in.
            return !string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(Password);
        }
    }
}
