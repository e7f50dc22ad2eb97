/*
 * Covers the remaining administration flows through the same fixture: updating and clearing a
 * resident's type, deleting a resident or a vehicle, adding and removing a street's
 * representatives, the house card, declined or invalid answers and an unknown house. Seed gives
 * each street one resident, one vehicle and one representative, so three rows afterwards means
 * nothing was added or removed. The local Walk starts every flow at step 0 in a chat named after
 * the street. Its first text is null and its second is the street.
 */
using System.Text.Json;
using Fraccionamiento.Models;
using Xunit;
using static Fraccionamiento.Tests.ReplyExtensions;

namespace Fraccionamiento.Tests;

/// <summary>Resident type, deletions, representatives and the house card.</summary>
[Collection("api")]
public class AdministracionTipoEliminarRepresentantesTests(ApiFixture api)
{
    /// <summary>
    /// Route prefix of the administration controller; the fixture adds "api/".
    /// </summary>
    const string Admin = "Administracion/";

    /// <summary>House "10" on the street with resident "Ana Perez" (Propietario), one car and one representative.</summary>
    static int Seed(string calle, int? morosidad = 0)
    {
        var casa = Add(new T_Domicilios { Calle = calle, Casa = "10", Morosidad = morosidad });
        // Correo, the plates and the representative user are built from the street, so cases can
        // name them as "{c}@rep" or "{c}-P".
        Add(new T_Domicilios_Residentes { Domicilio_ID = casa.ID, Nombre = "Ana Perez", Celular = "3311", Correo = calle + "@x.com", Tipo = "Propietario" });
        Add(new T_Domicilios_Vehiculos { Domicilio_ID = casa.ID, Placas = calle + "-P", Modelo = "Versa", Color = "Rojo", Tipo = "Automovil" });
        Add(new T_Representantes { Calle = calle, Usuario = calle + "@rep" });
        return casa.ID;
    }

    /// <summary>
    /// Single throws unless the house has exactly one resident, so reading the type also checks
    /// that none was added or removed.
    /// </summary>
    static string Tipo(int casa) { using var db = new DataDBContext(); return db.T_Domicilios_Residentes.Single(r => r.Domicilio_ID == casa).Tipo; }

    /// <summary>
    /// Counts the house's residents and vehicles plus the street's representatives; right after
    /// Seed this is 3.
    /// </summary>
    static int Rows(int casa, string calle)
    {
        using var db = new DataDBContext();
        return db.T_Domicilios_Residentes.Count(r => r.Domicilio_ID == casa) + db.T_Domicilios_Vehiculos.Count(v => v.Domicilio_ID == casa) + db.T_Representantes.Count(r => r.Calle == calle);
    }

    /// <summary>Walks a flow from step 0 in the chat named after the street.</summary>
    JsonElement Walk(string action, string calle, params string[] texts) => api.Walk(Admin + action, calle, "admin", 0, [null, calle, .. texts]);

    [Fact]
    public void ActualizarTipoResidenteUpdatesThenClearsType()
    {
        var casa = Seed("admin2-tipo");
        // House, resident, "Actualizar" and the new type; the save stops at step 7.
        Assert.Equal(7, Walk("ActualizarTipoResidente", "admin2-tipo", "10", "Ana Perez", "Actualizar", "Inquilino").Status());
        Assert.Equal("Inquilino", Tipo(casa));
        // "Si" at step 7 starts over, and walking on to "Eliminar" brings the list confirmation at
        // step 6.
        var confirm = api.Walk(Admin + "ActualizarTipoResidente", "admin2-tipo", "admin", 7, "Si", "admin2-tipo", "10", "Ana Perez", "Eliminar");
        var si = confirm.GetProperty("question").GetProperty("list").GetProperty("options")[0].GetProperty("value").GetString();
        // Sending the first option's value confirms, and Tipo is cleared to null.
        Assert.Equal(7, api.Step(Admin + "ActualizarTipoResidente", 6, si, "admin2-tipo").Status());
        Assert.Null(Tipo(casa));
    }

    [Theory]
    [InlineData("EliminarResidente", "Ana Perez")]
    [InlineData("EliminarVehiculo", "admin2-EliminarVehiculo-P")]
    public void EliminarDeletesTheChosenRow(string action, string choice)
    {
        var calle = "admin2-" + action;
        var casa = Seed(calle);
        // House, then the resident's name or the vehicle's plates, then "Si"; the flow ends at
        // step 5.
        var reply = Walk(action, calle, "10", choice, "Si");
        Assert.Equal(5, reply.Status());
        using var db = new DataDBContext();
        // Only the chosen kind of row is gone; the other kind is still there, one row.
        Assert.Equal(action == "EliminarResidente" ? 0 : 1, db.T_Domicilios_Residentes.Count(r => r.Domicilio_ID == casa));
        Assert.Equal(action == "EliminarVehiculo" ? 0 : 1, db.T_Domicilios_Vehiculos.Count(v => v.Domicilio_ID == casa));
    }

    /// <summary>An existing street+user pair repeats the step (asking for text again); a new user is inserted.</summary>
    [Fact]
    public void AsignarRepresentanteRepeatsOnExistingPairThenInserts()
    {
        Seed("admin2-asig");
        // The user already seeded for this street repeats step 2 with a text input instead of
        // inserting.
        var again = Walk("AsignarRepresentante", "admin2-asig", "admin2-asig@rep");
        Assert.Equal(2, again.Status());
        Assert.Equal(JsonValueKind.Object, again.GetProperty("question").GetProperty("input").ValueKind);
        // A new user moves the flow to step 3 and adds a second row for the street.
        Assert.Equal(3, api.Step(Admin + "AsignarRepresentante", 2, "nuevo@x.com", "admin2-asig").Status());
        using var db = new DataDBContext();
        Assert.Equal(["admin2-asig@rep", "nuevo@x.com"], db.T_Representantes.Where(r => r.Calle == "admin2-asig").Select(r => r.Usuario).OrderBy(u => u).ToList());
    }

    [Fact]
    public void EliminarRepresentanteDeletesUser()
    {
        Seed("admin2-elrep");
        // The representative's user, then "Si", removes the street's only representative and stops
        // at step 4.
        Assert.Equal(4, Walk("EliminarRepresentante", "admin2-elrep", "admin2-elrep@rep", "Si").Status());
        using var db = new DataDBContext();
        Assert.Empty(db.T_Representantes.Where(r => r.Calle == "admin2-elrep"));
    }

    [Fact]
    public void ConsultarDomicilioShowsResidentsVehiclesActivePermitsAndDues()
    {
        var casa = Seed("admin2-card", morosidad: 1);
        using (var db = new DataDBContext())
        {
            var tipo = new T_Tipos_Visitas { Nombre = "admin2Visita", Horario_Inicio = "00:00", Horario_Fin = "23:59", Permiso = 0 };
            db.T_Tipos_Visitas.Add(tipo);
            db.SaveChanges();
            DateTime now = DateTime.Now;
            // Both permits run from an hour ago to tomorrow, so they differ only in Uso; the one
            // with Uso 1 must be left off the card.
            db.T_Permisos.Add(new() { Tipo_ID = tipo.ID, Casa_ID = casa, Nombre = "Luis Gomez", Comentarios = "pastel", Uso = 0, Fecha_Inicio = now.AddHours(-1), Fecha_Final = now.AddDays(1) });
            db.T_Permisos.Add(new() { Tipo_ID = tipo.ID, Casa_ID = casa, Nombre = "Usado Ya", Comentarios = "", Uso = 1, Fecha_Inicio = now.AddHours(-1), Fecha_Final = now.AddDays(1) });
            // A temporary permit over the same window must also appear on the card.
            db.T_Permisos_Temporales.Add(new() { Tipo_ID = tipo.ID, Casa_ID = casa, Nombre = "Paco Jardin", Comentarios = "", Fecha_Inicio = now.AddHours(-1), Fecha_Final = now.AddDays(1) });
            db.SaveChanges();
        }
        var reply = Walk("ConsultarDomicilio", "admin2-card", "10");
        Assert.Equal(3, reply.Status());
        var card = reply.Texts();
        // Each part must occur somewhere in the joined answer texts. They cover the phone as a
        // tel: link, the vehicle as plates with model and colour, each active permit as type and
        // name, and Morosidad 1 shown as "Moroso".
        foreach (var part in new[] { "Calle: admin2-card", "Casa: 10", "Ana Perez(<a href=\"tel:3311\">", "🚗 admin2-card-P(Versa Rojo)", "admin2Visita, Luis Gomez (pastel)", "admin2Visita, Paco Jardin", "Moroso" })
            Assert.Contains(part, card);
        Assert.DoesNotContain("Usado Ya", card);
    }

    /// <summary>"No" at a confirmation, or an answer other than Actualizar/Eliminar: the flow goes
    /// on at the given step and no row changes. "{c}" is the street.</summary>
    [Theory]
    [InlineData("EliminarResidente", 5, "10", "Ana Perez", "No")]
    [InlineData("EliminarVehiculo", 5, "10", "{c}-P", "No")]
    [InlineData("EliminarRepresentante", 4, "{c}@rep", "No")]
    [InlineData("ActualizarTipoResidente", 7, "10", "Ana Perez", "Eliminar", "No")]
    [InlineData("ActualizarTipoResidente", 4, "10", "Ana Perez", "Cambiar")]
    public void DeclinedOrInvalidAnswersChangeNothing(string action, int status, params string[] answers)
    {
        var calle = $"admin2-no{status}-{action}";
        var casa = Seed(calle);
        // "{c}" becomes the street, so "{c}-P" turns into the seeded plates and "{c}@rep" into the
        // seeded representative.
        Assert.Equal(status, Walk(action, calle, answers.Select(a => a.Replace("{c}", calle)).ToArray()).Status());
        // Three rows and an unchanged Propietario type mean nothing was deleted, added or cleared.
        Assert.Equal(3, Rows(casa, calle));
        Assert.Equal("Propietario", Tipo(casa));
    }

    [Fact]
    public void MissingHouseIsAskedAgain()
    {
        Seed("admin2-nohouse");
        // Only "99" is answered after the street, so the last reply is the request for the house
        // again at step 2.
        var reply = Walk("EliminarResidente", "admin2-nohouse", "99");
        Assert.Equal(2, reply.Status());
        Assert.Contains("No se encontro el domicilio", reply.Texts());
    }
}
