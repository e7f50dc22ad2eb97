/*
 * Tests the resident chat routes, the resident list endpoint and incident reporting through the
 * shared api fixture. Each test seeds a house whose resident has the login user stored in Correo,
 * which is what ties the user to that house. The temporary-permit test walks the flow to the end,
 * then checks the stored permit row. It also checks the returned PNG module by module against a QR
 * generated here with QRCoder and decoded with SkiaSharp.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Fraccionamiento.Models;
using QRCoder;
using SkiaSharp;
using Xunit;
using static Fraccionamiento.Tests.ReplyExtensions;

namespace Fraccionamiento.Tests;

[Collection("api")]
public class ResidentesTests(ApiFixture api)
{
    /// <summary>
    /// This route is shared by the permit tests and the no-house theory.
    /// </summary>
    const string Permiso = "Residentes/Generar_Permiso_Temporal";

    /// <summary>Seeds a house with one resident whose login is user; returns the house ID.</summary>
    static int House(string calle, string casa, string user, string nombre = "Resid Ana")
    {
        var house = Add(new T_Domicilios { Calle = calle, Casa = casa, Morosidad = 0 });
        // Correo holds the login user, which links the user the route receives to this house.
        Add(new T_Domicilios_Residentes { Domicilio_ID = house.ID, Nombre = nombre, Celular = "3300000000", Correo = user, Tipo = "Propietario" });
        return house.ID;
    }

    static int Type(string nombre, string inicio, string fin)
        => Add(new T_Tipos_Visitas { Nombre = nombre, Horario_Inicio = inicio, Horario_Fin = fin, Dias = "L-D", Permiso = 0, Emoji = "🎉" }).ID;

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void PermisoIsWrittenWithQrPng(bool several)
    {
        string user = $"resid-permiso-{several}", calle = $"residP{several}";
        int house = House(calle, "7A", user);
        int tipo = Type($"residFiesta{several}", "08:00", "23:00");
        var steps = new List<string> { "" };
        // A second house for the same user makes the flow ask for the street and house first,
        // which adds two answers.
        if (several)
        {
            House(calle, "2", user);
            steps.AddRange([calle, "7A"]);
        }
        // The answers are type, visitor name, phone, date, Si, comment and Si to confirm.
        steps.AddRange([$"residFiesta{several}", "Juan Visita", "3311112222", "25/12/2030", "Si", "Terraza", "Si"]);
        var reply = api.Walk(Permiso, user, user, 0, steps.ToArray());

        Assert.Equal(10, reply.Status());
        Assert.Contains("generado con exito", reply.Texts());
        // The second answer holds the QR image as base64.
        var png = Convert.FromBase64String(reply.GetProperty("answers")[1].GetProperty("image").GetProperty("content").GetString());
        // The first eight bytes must be the standard PNG file signature.
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, png[..8]);
        using var db = new DataDBContext();
        var row = Assert.Single(db.T_Permisos.Where(u => u.Casa_ID == house));
        Assert.Equal((tipo, 0, "Juan Visita", "Terraza"), (row.Tipo_ID.Value, row.Uso.Value, row.Nombre, row.Comentarios));
        // The date 25/12/2030 is combined with the type's hours 08:00 and 23:00 to give the
        // permit's window.
        Assert.Equal(new DateTime(2030, 12, 25, 8, 0, 0), row.Fecha_Inicio);
        Assert.Equal(new DateTime(2030, 12, 25, 23, 0, 0), row.Fecha_Final);
        // Module (x, y) of the permit's QR is drawn at column x, row y
        using var qr = new QRCodeGenerator().CreateQrCode($"Velleza_{calle}_7A_{row.ID}", QRCodeGenerator.ECCLevel.Q);
        // Each module is 10 pixels wide with no margin, so module (x, y) is sampled at its centre
        // (x*10+5, y*10+5); for example, module (2, 3) is sampled at pixel (25, 35).
        using var image = SKBitmap.Decode(png);
        for (int y = 0; y < qr.ModuleMatrix.Count; y++)
            for (int x = 0; x < qr.ModuleMatrix.Count; x++)
                Assert.Equal(qr.ModuleMatrix[y][x], image.GetPixel(x * 10 + 5, y * 10 + 5) == SKColors.Black);
    }

    [Fact]
    public void PermisoPastTheTypesEndHourIsRefused()
    {
        int house = House("residTarde", "1", "resid-tarde");
        // The type ends at 00:00, so a permit dated today is refused, and the reply quotes that
        // end hour.
        Type("residMedianoche", "00:00", "00:00");
        // The date is today. Answering No leaves out the comment step, so the next Si is the
        // confirmation.
        var reply = api.Walk(Permiso, "resid-tarde", "resid-tarde", 0, "", "residMedianoche", "Luis", "33", DateTime.Today.ToString("dd/MM/yyyy"), "No", "Si");

        Assert.Equal(10, reply.Status());
        Assert.Contains("es hasta las 00:00", reply.Texts());
        using var db = new DataDBContext();
        Assert.False(db.T_Permisos.Any(u => u.Casa_ID == house));
    }

    [Fact]
    public void ConsultarDomicilioShowsTheUsersHouse()
    {
        // The resident name contains markup so the card can be checked for HTML escaping.
        int house = House("residCard", "12", "resid-card", "Resid <i>Carla</i>");
        Add(new T_Domicilios_Vehiculos { Domicilio_ID = house, Modelo = "Tsuru", Color = "Rojo", Placas = "RESID12", Tipo = "Automovil" });
        var reply = api.Step("Residentes/Consultar_Domicilio", 0, "", "resid-card", "resid-card");

        // The reply texts serve as the failure message, which shows what the card said when the
        // status is wrong.
        Assert.True(3 == reply.Status(), reply.Texts());
        var card = reply.Texts();
        foreach (var part in new[] { "Calle: residCard", "Casa: 12", "Resid &lt;i&gt;Carla&lt;/i&gt;", "RESID12(Tsuru Rojo)", "Al corriente" })
            Assert.Contains(part, card);
        // Answering No to the card's question ends the flow with -1.
        Assert.Equal(-1, api.Step("Residentes/Consultar_Domicilio", 3, "No", "resid-card", "resid-card").Status());
    }

    [Theory]
    [InlineData("Residentes/Consultar_Domicilio")]
    [InlineData(Permiso)]
    public void UserWithNoHouseEndsTheFlow(string route)
    {
        // A user with no resident row is turned away at the first step with -1.
        var reply = api.Step(route, 0, "", "resid-nohouse", "resid-nohouse");
        Assert.Equal(-1, reply.Status());
        Assert.Contains("no esta asignado a ningun domicilio", reply.Texts());
    }

    /// <summary>
    /// Reads entry._List.content.options and joins each option's text with the part of subText
    /// before the first "&lt;br", giving for example "Resid Lalo|Calle residListA Casa 1".
    /// </summary>
    static string[] Names(JsonElement reply) => reply.GetProperty("entry").GetProperty("_List").GetProperty("content").GetProperty("options")
        .EnumerateArray().Select(o => o.GetProperty("text").GetString() + "|" + o.GetProperty("subText").GetString().Split("<br")[0]).ToArray();

    [Fact]
    public void ListGivesTheResidentsOfTheListedHousesOrASearch()
    {
        int a = House("residListA", "1", "resid-la", "Resid Lalo");
        House("residListB", "2", "resid-lb", "Resid Lupe");
        int c = House("residListC", "3", "resid-lc", "Resid Lina");
        var session = new { URIEndpoint = "residentes/index" };

        // The GeneralListDomicilios filter takes comma-separated house IDs. House B is left out,
        // so only the residents of a and c are expected, in that order.
        var listed = api.Post("Residentes/List", new { Filter = new[] { new { Field = "GeneralListDomicilios", Value = $"{a},{c}" } }, Session = session });
        Assert.Equal(["Resid Lalo|Calle residListA Casa 1", "Resid Lina|Calle residListC Casa 3"], Names(listed));

        // The General filter is a free-text search. It is sent in lower case and is still expected
        // to match the street residListB.
        var search = api.Post("Residentes/List", new { Filter = new[] { new { Field = "General", Value = "residlistb" } }, Session = session });
        Assert.Equal(["Resid Lupe|Calle residListB Casa 2"], Names(search));
    }

    [Fact]
    public void IncidenciaGoesToTheOutbox()
    {
        string text = "Resid ruido " + Guid.NewGuid();
        // This route is not a chat step, so the test posts to it directly with the fixture's
        // client.
        var response = api.Client.PostAsJsonAsync("api/Residentes/Reportar_Incidencia", new
        {
            Message_Source = new { Message = text, Message_Tittle = "Incidencia", aditionalInfo = new { numero_Caseta = "1", numero_Casa = "10", numerocondominio = "Velleza" } }
        }).Result;

        Assert.Equal(200, (int)response.StatusCode);
        // The push is expected as a file in the Outbox folder. The GUID in the text picks out this
        // test's file among any others there.
        var push = Directory.GetFiles("Outbox").Select(File.ReadAllText).Single(f => f.Contains(text));
        Assert.Contains("Title: Incidencia", push);
        // The extra info is expected on its own lines after the message, each line a label and its
        // value.
        Assert.Contains(text + Environment.NewLine + "Numero Caseta :1" + Environment.NewLine + "Numero Casa :10", push);
    }
}
