/*
 * Drives the administration chat flows over HTTP against the real API and database, then reads
 * back the rows they left. Each test seeds its own house on a street named after its chat, so
 * tests sharing the fixture's database stay apart. ApiFixture.Walk feeds each reply's status into
 * the next post, so a list of answers follows the flow step by step. The tests cover creating
 * residents and vehicles, setting dues, updating or clearing a resident field, rejecting
 * duplicates and unknown houses or residents, and declining at a confirmation.
 */
using System.Text;
using System.Text.Json;
using Fraccionamiento.Models;
using Xunit;
using static Fraccionamiento.Tests.ReplyExtensions;

namespace Fraccionamiento.Tests;

/// <summary>
/// Shares one ApiFixture (one server, one database) with the other classes of the collection; xUnit
/// runs a collection's tests one after another.
/// </summary>
[Collection("api")]
public class AdministracionTests(ApiFixture api)
{
    const string Admin = "Administracion/";

    /// <summary>Seeds house "10" on the street with resident Ana Perez and car ABC-1234; returns its ID.</summary>
    static int House(string calle, int? morosidad = 0)
    {
        // Morosidad defaults to 0 (al corriente); the dues test passes null so the house starts as
        // not yet updated.
        var house = Add(new T_Domicilios { Calle = calle, Casa = "10", Morosidad = morosidad });
        Add(new T_Domicilios_Residentes { Domicilio_ID = house.ID, Nombre = "Ana Perez", Celular = "3311111111", Correo = "ana@x.com", Tipo = "Propietario" });
        Add(new T_Domicilios_Vehiculos { Domicilio_ID = house.ID, Placas = "ABC-1234", Modelo = "Ford", Color = "Rojo", Tipo = "Automovil" });
        return house.ID;
    }

    /// <summary>
    /// A fresh context on each call, so the rows are what the API saved rather than a cached copy.
    /// </summary>
    static List<T_Domicilios_Residentes> Residents(int house)
    {
        using var db = new DataDBContext();
        return db.T_Domicilios_Residentes.Where(r => r.Domicilio_ID == house).OrderBy(r => r.ID).ToList();
    }

    static List<T_Domicilios_Vehiculos> Vehicles(int house)
    {
        using var db = new DataDBContext();
        return db.T_Domicilios_Vehiculos.Where(v => v.Domicilio_ID == house).OrderBy(v => v.ID).ToList();
    }

    /// <summary>Step 0 of the Crear* flows: the privacy notice PDF among the answers, then the street list.</summary>
    static void AssertNotice(JsonElement reply)
    {
        Assert.Equal(1, reply.Status());
        // Single with a predicate requires exactly one answer whose pdf is an object; in every
        // other answer pdf is null.
        var pdf = reply.GetProperty("answers").EnumerateArray().Select(a => a.GetProperty("pdf")).Single(p => p.ValueKind == JsonValueKind.Object);
        Assert.Equal("Aviso de privacidad.pdf", pdf.GetProperty("fileName").GetString());
        // The content arrives base64-encoded, and the decoded bytes must begin with the PDF
        // signature.
        Assert.StartsWith("%PDF", Encoding.ASCII.GetString(pdf.GetProperty("content").GetBytesFromBase64()));
    }

    [Fact]
    public void CrearResidenteInsertsResident()
    {
        const string chat = "admin1-cr";
        var house = House(chat);
        AssertNotice(api.Step(Admin + "CrearResidente", 0, null, chat));
        // From step 1 the answers are street, house number, name, phone, e-mail, type and then
        // "Si" at the confirmation, which saves and stops at step 8; there, "No" ends the flow
        // with -1.
        var reply = api.Walk(Admin + "CrearResidente", chat, "admin", 1, chat, "10", "Luis Gomez", "3322222222", "luis@x.com", "Inquilino", "Si");
        Assert.Equal(8, reply.Status());
        var r = Residents(house).Last();
        Assert.Equal(("Luis Gomez", "3322222222", "luis@x.com", "Inquilino"), (r.Nombre, r.Celular, r.Correo, r.Tipo));
        Assert.Equal(-1, api.Step(Admin + "CrearResidente", 8, "No", chat).Status());
    }

    [Fact]
    public void CrearVehiculosInsertsVehicle()
    {
        const string chat = "admin1-cv";
        var house = House(chat);
        AssertNotice(api.Step(Admin + "CrearVehiculos", 0, null, chat));
        var reply = api.Walk(Admin + "CrearVehiculos", chat, "admin", 1, chat, "10", "Nissan", "Azul", "XYZ-9", "Motocicleta", "Si");
        Assert.Equal(8, reply.Status());
        var v = Vehicles(house).Last();
        Assert.Equal(("Nissan", "Azul", "XYZ-9", "Motocicleta"), (v.Modelo, v.Color, v.Placas, v.Tipo));
        Assert.Equal(-1, api.Step(Admin + "CrearVehiculos", 8, "No", chat).Status());
    }

    [Fact]
    public void ActualizarMorosidadDomicilioSetsDues()
    {
        const string chat = "admin1-mor", route = Admin + "ActualizarMorosidadDomicilio";
        // A null Morosidad makes the house card read "Sin actualizar".
        var house = House(chat, null);
        int? Morosidad() { using var db = new DataDBContext(); return db.T_Domicilios.Find(house).Morosidad; }
        // Null, street and house walk from step 0 to the card; answering "Moroso" at step 3 stores
        // 1 and moves to step 4.
        Assert.Contains("Sin actualizar", api.Walk(route, chat, "admin", 0, null, chat, "10").Texts());
        Assert.Equal(4, api.Step(route, 3, "Moroso", chat).Status());
        Assert.Equal(1, Morosidad());
        // "Si" at step 4 starts over with street and house, and "Al corriente" then stores 0 and
        // returns to step 4.
        Assert.Equal(4, api.Walk(route, chat, "admin", 4, "Si", chat, "10", "Al corriente").Status());
        Assert.Equal(0, Morosidad());
        Assert.Equal(-1, api.Step(route, 4, "No", chat).Status());
    }

    [Theory]
    [InlineData("ActualizarUsuarioResidente", "Correo", "ana@y.com")]
    [InlineData("ActualizarCelularResidente", "Celular", "3399999999")]
    [InlineData("ActualizarNombreResidente", "Nombre", "Ana Maria Perez")]
    public void ActualizarResidenteSavesThenClearsField(string action, string field, string value)
    {
        var chat = "admin1-" + action;
        var house = House(chat);
        // Reads the named property by reflection, so one test covers Correo, Celular and Nombre.
        object Field() => typeof(T_Domicilios_Residentes).GetProperty(field).GetValue(Residents(house)[0]);
        // Notice, street, house, resident, "Actualizar", then the new value: saving it stops at
        // step 7.
        Assert.Equal(7, api.Walk(Admin + action, chat, "admin", 0, null, chat, "10", "Ana Perez", "Actualizar", value).Status());
        Assert.Equal(value, Field());
        // For ActualizarNombreResidente the name has just changed, so the resident is looked up
        // again by its current name.
        var confirm = api.Walk(Admin + action, chat, "admin", 7, "Si", chat, "10", Residents(house)[0].Nombre, "Eliminar");
        // "Eliminar" doesn't save; it asks for confirmation at step 6 as a list.
        Assert.Equal(6, confirm.Status());
        // The client answers a list with the chosen option's Value.
        var si = confirm.GetProperty("question").GetProperty("list").GetProperty("options")[0].GetProperty("value").GetString();
        Assert.Equal(7, api.Step(Admin + action, 6, si, chat).Status());
        // Confirming sets the field to null; the resident row itself stays.
        Assert.Null(Field());
        // With the value empty, picking the resident goes straight to the new value (step 5).
        Assert.Equal(5, api.Walk(Admin + action, chat, "admin", 7, "Si", chat, "10", Residents(house)[0].Nombre).Status());
    }

    [Theory]
    [InlineData("CrearResidente", 3, "Ana Perez")]
    [InlineData("CrearResidente", 4, "3311111111")]
    [InlineData("CrearResidente", 5, "ana@x.com")]
    [InlineData("CrearVehiculos", 5, "ABC-1234")]
    public void DuplicateAtHouseRepeatsStep(string action, int status, string duplicate)
    {
        var chat = $"admin1-dup-{action}-{status}";
        var house = House(chat);
        // Keeps the answers before the step under test and puts the duplicate at it. For status 4
        // that gives chat, "10", "Nuevo3", then "3311111111", so steps 1 to 3 pass and step 4
        // repeats.
        var texts = new[] { chat, "10", "Nuevo3", "Nuevo4" }.Take(status - 1).Append(duplicate).ToArray();
        var reply = api.Walk(Admin + action, chat, "admin", 1, texts);
        Assert.Equal(status, reply.Status());
        Assert.Contains("Ya se encuentra", reply.Texts());
        using var db = new DataDBContext();
        // The rejected answer must not be kept among the variables stored for this chat.
        Assert.DoesNotContain(db.T_Variables.Where(v => v.Chat == chat).ToList(), v => v.Text == duplicate);
        Assert.Single(Residents(house));
        Assert.Single(Vehicles(house));
    }

    [Theory]
    [InlineData("CrearResidente", 8, "Luis Gomez|3322222222|luis@x.com|Inquilino|No")]
    [InlineData("CrearVehiculos", 8, "Nissan|Azul|XYZ-9|Motocicleta|No")]
    [InlineData("ActualizarCelularResidente", 7, "Ana Perez|Eliminar|No")]
    public void NoAtConfirmationSavesNothing(string action, int expected, string answers)
    {
        var chat = "admin1-no-" + action;
        var house = House(chat);
        // Street and house come first, so every case starts at step 1 and its own answers follow.
        var reply = api.Walk(Admin + action, chat, "admin", 1, answers.Split('|').Prepend("10").Prepend(chat).ToArray());
        Assert.Equal(expected, reply.Status());
        // Single, together with the original phone and e-mail, shows that nothing was inserted or
        // cleared.
        var r = Residents(house).Single();
        Assert.Equal(("3311111111", "ana@x.com"), (r.Celular, r.Correo));
        Assert.Single(Vehicles(house));
    }

    [Fact]
    public void OtherAnswerThanActualizarOrEliminarRepeatsStep4()
    {
        const string chat = "admin1-step4", route = Admin + "ActualizarUsuarioResidente";
        House(chat);
        // Any answer at step 4 other than Actualizar or Eliminar keeps the flow at 4 with a
        // warning; Actualizar then moves on to 5.
        var reply = api.Walk(route, chat, "admin", 1, chat, "10", "Ana Perez", "Cambiar");
        Assert.Equal(4, reply.Status());
        Assert.Contains("No selecciono ninguna opcion valida", reply.Texts());
        Assert.Equal(5, api.Step(route, 4, "Actualizar", chat).Status());
    }

    /// <summary>A house or a resident that isn't there is asked for again (Crear* notice the house at step 3); the right answer then goes on.</summary>
    [Theory]
    [InlineData("CrearResidente", 2, "99|Luis Gomez")]
    [InlineData("CrearVehiculos", 2, "99|Nissan")]
    [InlineData("ActualizarMorosidadDomicilio", 2, "99")]
    [InlineData("ActualizarUsuarioResidente", 2, "99")]
    [InlineData("ActualizarCelularResidente", 2, "99")]
    [InlineData("ActualizarNombreResidente", 2, "99")]
    [InlineData("ActualizarNombreResidente", 3, "10|Nadie")]
    public void UnknownHouseOrResidentIsAskedAgain(string action, int status, string answers)
    {
        var chat = $"admin1-none-{action}-{status}";
        House(chat);
        // For the Crear* cases, "99" passes step 2 and is only rejected when the next answer
        // reaches step 3, which is why those cases carry a second answer.
        var reply = api.Walk(Admin + action, chat, "admin", 1, answers.Split('|').Prepend(chat).ToArray());
        Assert.Equal(status, reply.Status());
        Assert.Contains(status == 2 ? "No se encontro el domicilio" : "No se encontro el residente", reply.Texts());
        // Answering the same step again with "10" or "Ana Perez" moves the flow exactly one step
        // on.
        Assert.Equal(status + 1, api.Step(Admin + action, status, status == 2 ? "10" : "Ana Perez", chat).Status());
    }
}
