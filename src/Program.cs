/*
 * Starts the web API with controllers, the database context, bearer-token validation and a
 * fallback policy. That policy demands an authenticated user wherever no other authorization is
 * declared. The app then creates the schema if it is absent and starts serving.
 */
using System.Text;
using Fraccionamiento.Models;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.IdentityModel.Tokens;

// The code writes DateTime.Now (Kind Local) into timestamp columns.
AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddControllers();
builder.Services.AddDbContext<DataDBContext>();

// The issuer, audience and key that LoginController signs its tokens with.
builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(options =>
    options.TokenValidationParameters = new TokenValidationParameters
    {
        ValidIssuer = "Quanovan",
        ValidAudience = "Quanovan.website",
        IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes("JWT_SIGNING_KEY_PLACEHOLDER_REPLACE_WITH_A_LONG_RANDOM_SECRET_VALUE"))
    });
builder.Services.AddAuthorization(options =>
    options.FallbackPolicy = new AuthorizationPolicyBuilder().RequireAuthenticatedUser().Build());

var app = builder.Build();
using (var scope = app.Services.CreateScope())
{
    // EnsureCreated builds the tables only when the database is absent and never alters an
    // existing one; the scope disposes the context afterwards.
    scope.ServiceProvider.GetRequiredService<DataDBContext>().Database.EnsureCreated();
}
// Authentication has to run before authorization so that the policy sees the user taken from the
// bearer token.
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.Run();

public partial class Program { }
