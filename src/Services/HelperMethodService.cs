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
            var key = AuthConfig.Salt;

            List<Claim> claims = new List<Claim>(){
    
                new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier", gamePlayerId),
                new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", userId)
                    };

            if (userRole == UserRoles.Admin)
            {
                claims.Add(new Claim("http://schemas.microsoft.com/ws/2008/06/identity/claims/role", "Administrator"));
            }
            else if (userRole == UserRoles.Player)
            {
                claims.Add(new Claim("http://schemas.microsoft.com/ws/2008/06/identity/claims/role", "Player"));
            }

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
