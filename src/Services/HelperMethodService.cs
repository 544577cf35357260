/*
 * Issues signed JWT session tokens that carry a game player id, a user id and a role, which
 * Startup's JWT bearer setup later validates.
 */
using System;
using System.Collections.Generic;
using HollywoodQuizServer.Libs;
using HollywoodQuizServer.Models;
using Microsoft.IdentityModel.Tokens;
using System.Security.Claims;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.Extensions.DependencyInjection;

namespace HollywoodQuizServer.Services
{
    public class HelperMethodService
    {

        public static string CreateSessionToken(string gamePlayerId, string userId, UserRoles userRole)
        {
            var tokenHandler = new JwtSecurityTokenHandler();
            var key = AuthConfig.SigningKey;

            // The game player id goes into NameIdentifier and the user id into Name, which
            // GetPlayerId and GetUserId read back as integers.
            List<Claim> claims = new List<Claim>(){
    
                new Claim(ClaimTypes.NameIdentifier, gamePlayerId),
                new Claim(ClaimTypes.Name, userId)
                    };

            // Only Admin and Player get a role claim, and its text matches Startup's Administrator
            // and Player policies; any other role yields a token that satisfies neither policy.
            if (userRole == UserRoles.Admin)
            {
                claims.Add(new Claim(ClaimTypes.Role, "Administrator"));
            }
            else if (userRole == UserRoles.Player)
            {
                claims.Add(new Claim(ClaimTypes.Role, "Player"));
            }

            // Tokens expire one day after creation and are signed with HMAC-SHA256 using the
            // shared AuthConfig key, issuer and audience.
            var tokenDescriptor = new SecurityTokenDescriptor
            {
                Subject = new ClaimsIdentity(claims),
                Issuer = AuthConfig.Issuer,
                Audience = AuthConfig.Audience,
                Expires = DateTime.UtcNow.AddDays(1),
                SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(key), SecurityAlgorithms.HmacSha256Signature)
            };

            var token = tokenHandler.CreateToken(tokenDescriptor);
            var tokenString = tokenHandler.WriteToken(token);

            return tokenString;
        }

    }
}
