// Stand-in for the backend's login tokens: HS256 JWTs that the backend issues and both servers check.
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Microsoft.IdentityModel.Tokens;

namespace Servers
{
    public static class Tokens
    {
        static SymmetricSecurityKey key_;

        public static void SetKey(string signing_key)
        {
            key_ = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(signing_key));
        }

        public static string Issue(IEnumerable<Claim> claims, TimeSpan lifetime)
        {
            var token = new JwtSecurityToken(claims: claims, expires: DateTime.UtcNow.Add(lifetime),
                signingCredentials: new SigningCredentials(key_, SecurityAlgorithms.HmacSha256));
            return new JwtSecurityTokenHandler().WriteToken(token);
        }

        /// <summary>
        /// The token's claims under their own names ("sub", "branch_id"...); null when the token is
        /// missing, badly signed or expired.
        /// </summary>
        public static ClaimsPrincipal Check(string token)
        {
            var parameters = new TokenValidationParameters
            {
                ValidateIssuer = false,
                ValidateAudience = false,
                IssuerSigningKey = key_,
                RequireExpirationTime = true,
                ClockSkew = TimeSpan.Zero
            };
            try
            {
                return new JwtSecurityTokenHandler { MapInboundClaims = false }.ValidateToken(token, parameters, out _);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
