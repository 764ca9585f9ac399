using System;
using System.IdentityModel.Tokens.Jwt;
using AlnoVio.Core.Contracts.Services;

namespace AlnoVio.Core.Services
{
    /// <summary>
    /// Reads the claims of the JWTs the server issues at sign-in. The signature is not checked here;
    /// the server does that on every call.
    /// </summary>
    public class JwtService : IJwtService
    {
        /// <summary>
        /// The "exp" claim as a UTC time; DateTime.MinValue when the token carries none.
        /// </summary>
        public DateTime GetExpirationTimestamp(string token)
        {
            var jwt = new JwtSecurityTokenHandler().ReadJwtToken(token);
            return jwt.ValidTo;
        }
    }
}
