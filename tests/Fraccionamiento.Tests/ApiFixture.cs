using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Fraccionamiento.Models;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace Fraccionamiento.Tests;

/// <summary>
/// The real Program on a fresh PostgreSQL database of its own (TEST_DATADB names the server and
/// login), with a client that carries a token from Login/Authenticate.
/// </summary>
public class ApiFixture : IDisposable
{
    public WebApplicationFactory<Program> Factory { get; }
    public HttpClient Client { get; }

    public ApiFixture()
    {
        // Set before anything opens the database, as Program sets it at start.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        var server = Environment.GetEnvironmentVariable("TEST_DATADB") ?? "Host=localhost;Username=postgres;Password=postgres";
        Environment.SetEnvironmentVariable("ConnectionStrings__DataDB", $"{server};Database=fraccionamiento_test_{Environment.ProcessId}");
        using (var db = new DataDBContext()) db.Database.EnsureDeleted();
        Factory = new WebApplicationFactory<Program>();
        Client = Factory.CreateClient();
        var login = Client.PostAsJsonAsync("api/Login/Authenticate", new { Username = "ADMIN_USERNAME_PLACEHOLDER", Password = "ADMIN_PASSWORD_PLACEHOLDER" }).Result;
        Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login.Content.ReadAsStringAsync().Result);
    }

    /// <summary>Posts one chat step and returns the reply.</summary>
    public JsonElement Step(string route, int status, string text, string chat, string user = "admin")
        => Post(route, new { Status = status, Text = text, Chatusername = chat, Username = user });

    public JsonElement Post(string route, object body)
    {
        var response = Client.PostAsJsonAsync("api/" + route, body).Result;
        Assert.Equal(200, (int)response.StatusCode);
        return JsonDocument.Parse(response.Content.ReadAsStringAsync().Result).RootElement;
    }

    /// <summary>Walks a flow from the given status, answering each step in turn; returns the last reply.</summary>
    public JsonElement Walk(string route, string chat, string user, int status, params string[] texts)
    {
        JsonElement reply = default;
        foreach (var text in texts)
        {
            reply = Step(route, status, text, chat, user);
            status = reply.GetProperty("parameters").GetProperty("status").GetInt32();
        }
        return reply;
    }

    public void Dispose()
    {
        Factory.Dispose();
        using var db = new DataDBContext();
        db.Database.EnsureDeleted();
    }
}

[CollectionDefinition("api")]
public class ApiCollection : ICollectionFixture<ApiFixture> { }

public static class ReplyExtensions
{
    /// <summary>Inserts one seed row and returns it with its ID.</summary>
    public static T Add<T>(T row) where T : class
    {
        using var db = new DataDBContext();
        db.Add(row);
        db.SaveChanges();
        return row;
    }

    public static int Status(this JsonElement reply) => reply.GetProperty("parameters").GetProperty("status").GetInt32();

    /// <summary>All answer texts of a reply, joined.</summary>
    public static string Texts(this JsonElement reply) => string.Join("\n", reply.GetProperty("answers").EnumerateArray()
        .Where(a => a.GetProperty("text").ValueKind == JsonValueKind.Object).Select(a => a.GetProperty("text").GetProperty("text").GetString()));
}
