/*
 * Reads the numeric game player id and user id back out of the claims that
 * HelperMethodService.CreateSessionToken writes into a session token.
 */
using System;
using System.Security.Claims;
using System.Security.Principal;

namespace HollywoodQuizServer.Extensions
{
    public static class ClaimsPrincipalExtensions
    {
        public static int GetPlayerId(this ClaimsPrincipal principal) {
            if (principal == null) throw new ArgumentNullException(nameof(principal));
            // A missing claim gives null, which Convert.ToInt32 turns into 0; a non-numeric value
            // throws FormatException.
            return Convert.ToInt32(principal.FindFirst(ClaimTypes.NameIdentifier)?.Value);
        }

        public static int GetUserId(this ClaimsPrincipal principal)
        {
            if (principal == null) throw new ArgumentNullException(nameof(principal));
            return Convert.ToInt32(principal.FindFirst(ClaimTypes.Name)?.Value);
        }
    }
}
