/*
 * Issues a signed JWT when the posted username and password equal fixed strings; it returns 400
 * for missing fields and 401 for a mismatch.
 */
using Fraccionamiento.Classes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Text;

namespace Fraccionamiento.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class LoginController : ControllerBase
    {
        [HttpPost("[action]")]
        [AllowAnonymous]
        public IActionResult Authenticate([FromBody] Authenticate Body)
        {

            // A null body, or a field that is empty or only whitespace such as " ", gets 400
            // before any credential check.
            if (Body == null || string.IsNullOrWhiteSpace(Body.Username) || string.IsNullOrWhiteSpace(Body.Password))
            {
                return BadRequest(new { message = "Username and password are required" });
            }

            // String != compares ordinally and case-sensitively, so a difference in either field
            // gives 401.
            if (Body.Username != "ADMIN_USERNAME_PLACEHOLDER" || Body.Password != "ADMIN_PASSWORD_PLACEHOLDER")
            {
                return Unauthorized(new { message = "Invalid credentials" });
            }

            // Verifying the HMAC-SHA256 signature needs these same UTF-8 key bytes.
            var Key = Encoding.UTF8.GetBytes("JWT_SIGNING_KEY_PLACEHOLDER_REPLACE_WITH_A_LONG_RANDOM_SECRET_VALUE");
            var signingCredentials = new SigningCredentials(new SymmetricSecurityKey(Key),
                SecurityAlgorithms.HmacSha256);

            var Issuer = "Quanovan";

            var Audience = "Quanovan.website";

            // The token holds only issuer, audience and an expiry 24 hours from issue, with no
            // user claims.
            var jwtToken = new JwtSecurityToken(
                Issuer,
                Audience,
                expires: DateTime.UtcNow.AddHours(24),
                signingCredentials: signingCredentials
                );

            var tokenHandler = new JwtSecurityTokenHandler();
            // WriteToken produces the compact header.payload.signature string returned as the
            // body.
            var tokenString = tokenHandler.WriteToken(jwtToken);

            return Ok(tokenString);
        }
    }
}
