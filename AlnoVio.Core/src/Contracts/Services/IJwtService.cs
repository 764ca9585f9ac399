/*
 * Declares a single operation that turns a token string into its expiration DateTime.
 */
using System;
namespace AlnoVio.Core.Contracts.Services
{
    public interface IJwtService
    {
        DateTime GetExpirationTimestamp(string token);
    }
}
