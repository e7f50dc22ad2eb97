/*
 * Drives the street-representative and directory chat routes through the shared api fixture and
 * checks the replies and the stored rows. Representative tests seed a T_Representantes row tying a
 * user to a street, then walk flows whose street choices are limited to that user. Directory tests
 * seed categories and contacts, then walk the admin flows. Every seeded street, user and chat name
 * starts with "repdir", so tests sharing the database don't collide, and the Single lookups find
 * only their own rows.
 */
using System.Text.Json;
using Fraccionamiento.Models;
using Xunit;
using static Fraccionamiento.Tests.ReplyExtensions;

namespace Fraccionamiento.Tests;

[Collection("api")]
public class RepresentantesDirectorioTests(ApiFixture api)
{
    /// <summary>Seeds a house on the street (and, when a user is given, makes them its representative); returns its ID.</summary>
    static int House(string calle, string casa, string rep = null)
    {
        // The representative row ties the user to a street name, not to a particular house.
        if (rep != null) Add(new T_Representantes { Calle = calle, Usuario = rep });
        return Add(new T_Domicilios { Calle = calle, Casa = casa, Morosidad = 0 }).ID;
    }

    /// <summary>
    /// The default emoji is what ExistingCategoryNameIsRefused checks is still stored after a
    /// refused duplicate.
    /// </summary>
    static int Category(string nombre, string emoji = "🔨") => Add(new T_Directorio_Categorias { Nombre = nombre, Emoji = emoji }).ID;

    /// <summary>
    /// The card test checks the number, WhatsApp and schedule values seeded here.
    /// </summary>
    static void Contact(int categoria, string nombre)
        => Add(new T_Directorio { Categoria_Id = categoria, Nombre = nombre, Numero = "3312345678", Whatsapp = "3387654321", Horario = "L-V 9 a 18", Domicilio = "Av Luis 59", Domicilios = "Si" });

    /// <summary>
    /// Reads question.list.options[].value, the option values of a list step rather than the texts
    /// shown to the user.
    /// </summary>
    static List<string> Values(JsonElement reply) => reply.GetProperty("question").GetProperty("list").GetProperty("options")
        .EnumerateArray().Select(o => o.GetProperty("value").GetString()).ToList();

    [Fact]
    public void RepresentativeSeesTheHouseCardOfTheirStreet()
    {
        // rep1 represents only repdir-c1. repdir-c1x is a second street with no representative and
        // must not appear among the choices.
        var id = House("repdir-c1", "10", "repdir-rep1");
        House("repdir-c1x", "1");
        Add(new T_Domicilios_Residentes { Domicilio_ID = id, Nombre = "Ana Perez", Celular = "3311", Correo = "ana@x.com", Tipo = "Propietario" });
        Add(new T_Domicilios_Vehiculos { Domicilio_ID = id, Placas = "ABC-1234", Modelo = "Ford", Color = "Rojo", Tipo = "Automovil" });
        var start = api.Step("Representantes/Consultar_Calle", 0, "", "repdir-cc", "repdir-rep1");
        // Exact equality shows that only the user's own street is offered.
        Assert.Equal(new[] { "repdir-c1" }, Values(start));
        // The walk starts at 1 with the street and then house "10", and reaches the card at status
        // 3.
        var card = api.Walk("Representantes/Consultar_Calle", "repdir-cc", "repdir-rep1", 1, "repdir-c1", "10");
        Assert.Equal(3, card.Status());
        Assert.Contains("Calle: repdir-c1", card.Texts());
        Assert.Contains("Ana Perez", card.Texts());
        // A vehicle is shown as its plates followed by model and color in parentheses.
        Assert.Contains("ABC-1234(Ford Rojo)", card.Texts());
        Assert.Contains("Al corriente", card.Texts());
        // Answering No to the card's question ends the flow with -1.
        Assert.Equal(-1, api.Step("Representantes/Consultar_Calle", 3, "No", "repdir-cc", "repdir-rep1").Status());
    }

    [Fact]
    public void RepresentativeCreatesAResident()
    {
        var id = House("repdir-c2", "7", "repdir-rep2");
        var start = api.Step("Representantes/CrearResidente", 0, "", "repdir-cr", "repdir-rep2");
        // The opening reply is expected to carry the privacy-notice PDF as non-empty base64
        // content.
        Assert.Contains(start.GetProperty("answers").EnumerateArray(), a => a.GetProperty("pdf").ValueKind == JsonValueKind.Object
            && a.GetProperty("pdf").GetProperty("fileName").GetString() == "Aviso de privacidad.pdf" && a.GetProperty("pdf").GetProperty("content").GetBytesFromBase64().Length > 0);
        // The answers are street, house, name, phone, email and type, then Si to confirm, and the
        // reply is expected at status 8.
        var done = api.Walk("Representantes/CrearResidente", "repdir-cr", "repdir-rep2", 1, "repdir-c2", "7", "Luis Gomez", "3322", "luis@x.com", "Inquilino", "Si");
        Assert.Equal(8, done.Status());
        using var db = new DataDBContext();
        var row = db.T_Domicilios_Residentes.Single(r => r.Domicilio_ID == id);
        Assert.Equal(("Luis Gomez", "3322", "luis@x.com", "Inquilino"), (row.Nombre, row.Celular, row.Correo, row.Tipo));
    }

    [Fact]
    public void RepresentativeCreatesAVehicle()
    {
        var id = House("repdir-c3", "8", "repdir-rep3");
        Assert.Equal(1, api.Step("Representantes/CrearVehiculos", 0, "", "repdir-cv", "repdir-rep3").Status());
        // The answers come in the order model, color, plates, type, confirm; the assertion below
        // maps them back to the columns in that same order.
        var done = api.Walk("Representantes/CrearVehiculos", "repdir-cv", "repdir-rep3", 1, "repdir-c3", "8", "Honda", "Azul", "XYZ-9", "Motocicleta", "Si");
        Assert.Equal(8, done.Status());
        using var db = new DataDBContext();
        var row = db.T_Domicilios_Vehiculos.Single(v => v.Domicilio_ID == id);
        Assert.Equal(("Honda", "Azul", "XYZ-9", "Motocicleta"), (row.Modelo, row.Color, row.Placas, row.Tipo));
    }

    [Fact]
    public void DirectoryShowsTheContactCard()
    {
        Contact(Category("repdir Ferreteria"), "repdir Robles");
        // Contains is used rather than Equal because other tests add categories to the same table.
        Assert.Contains("repdir Ferreteria", Values(api.Step("Directorio/Consultar", 0, "", "repdir-dc")));
        // Jumping in at status 1 with the category name lists its contacts, here only the one just
        // seeded.
        Assert.Equal(new[] { "repdir Robles" }, Values(api.Step("Directorio/Consultar", 1, "repdir Ferreteria", "repdir-dc")));
        var card = api.Step("Directorio/Consultar", 2, "repdir Robles", "repdir-dc");
        Assert.Equal(3, card.Status());
        Assert.Contains("Nombre: repdir Robles", card.Texts());
        // The number is wrapped in a tel: anchor, so the card text is HTML.
        Assert.Contains("<a href=\"tel:3312345678\">", card.Texts());
        Assert.Contains("https://wa.me/3387654321", card.Texts());
        Assert.Contains("Horario: L-V 9 a 18", card.Texts());
    }

    [Fact]
    public void DirectoryCreatesACategoryWithItsEmoji()
    {
        // The answers are the category name, the emoji and Si, sent as user admin.
        var done = api.Walk("Directorio/CrearCategoria", "repdir-dk", "admin", 0, "", "repdir Medicos", "👨‍⚕️", "Si");
        Assert.Contains("registrada correctamente", done.Texts());
        using var db = new DataDBContext();
        // The emoji is read back to show it was stored exactly as sent.
        Assert.Equal("👨‍⚕️", db.T_Directorio_Categorias.Single(c => c.Nombre == "repdir Medicos").Emoji);
    }

    [Fact]
    public void DirectoryCreatesAContact()
    {
        var cat = Category("repdir Plomeros");
        // The answers are category, name, number, WhatsApp, schedule, address, a Domicilios value
        // of "No" and Si to confirm, and the reply is expected at status 9.
        var done = api.Walk("Directorio/CrearContacto", "repdir-dn", "admin", 0, "", "repdir Plomeros", "repdir Juan", "331", "332", "24 horas", "Calle 5", "No", "Si");
        Assert.Equal(9, done.Status());
        using var db = new DataDBContext();
        var row = db.T_Directorio.Single(c => c.Categoria_Id == cat);
        Assert.Equal(("repdir Juan", "331", "332", "24 horas", "Calle 5", "No"), (row.Nombre, row.Numero, row.Whatsapp, row.Horario, row.Domicilio, row.Domicilios));
    }

    [Fact]
    public void DirectoryDeletesAContact()
    {
        var cat = Category("repdir Gas");
        Contact(cat, "repdir Gas Uno");
        var done = api.Walk("Directorio/EliminarContacto", "repdir-de", "admin", 0, "", "repdir Gas", "repdir Gas Uno", "Si");
        Assert.Contains("eliminado correctamente", done.Texts());
        using var db = new DataDBContext();
        // The category held only this contact, so after the delete none remain.
        Assert.False(db.T_Directorio.Any(c => c.Categoria_Id == cat));
    }

    [Theory]
    [InlineData("Consultar_Calle")]
    [InlineData("CrearResidente")]
    [InlineData("CrearVehiculos")]
    public void UserWithoutStreetIsTurnedAway(string action)
    {
        // repdir-nobody has no T_Representantes row, so the opening step already ends the flow at
        // -1.
        var reply = api.Step("Representantes/" + action, 0, "", "repdir-ns", "repdir-nobody");
        Assert.Equal(-1, reply.Status());
        Assert.Contains("No cuentas con ninguna calle asignada", reply.Texts());
        // A street now exists, but it belongs to rep7, so naming it directly at status 1 is still
        // refused for this user.
        House("repdir-ajena", "1", "repdir-rep7");
        reply = api.Step("Representantes/" + action, 1, "repdir-ajena", "repdir-ns", "repdir-nobody");
        Assert.Equal(-1, reply.Status());
        Assert.Contains("No cuentas con esa calle asignada", reply.Texts());
    }

    [Fact]
    public void ExistingCategoryNameIsRefused()
    {
        // The category is seeded with the default emoji so that an overwrite by the refused flow
        // would show in the final check.
        Category("repdir Farmacia");
        var reply = api.Walk("Directorio/CrearCategoria", "repdir-dx", "admin", 0, "", "repdir Farmacia", "💊", "Si");
        Assert.Equal(4, reply.Status());
        Assert.Contains("La categoria ya existe", reply.Texts());
        using var db = new DataDBContext();
        Assert.Equal("🔨", db.T_Directorio_Categorias.Single(c => c.Nombre == "repdir Farmacia").Emoji);
    }

    [Theory]
    [InlineData("CrearResidente", 3, "Ana Perez")]
    [InlineData("CrearResidente", 4, "Luis Gomez|3311")]
    [InlineData("CrearResidente", 5, "Luis Gomez|3322|ana@x.com")]
    [InlineData("CrearVehiculos", 5, "Honda|Azul|ABC-1234")]
    public void DuplicateAtTheHouseRepeatsTheStep(string action, int step, string answers)
    {
        // The street name includes the action and the step, for example repdir-CrearResidente4, so
        // each case gets its own house.
        var calle = $"repdir-{action}{step}";
        var id = House(calle, "1", "repdir-rep5");
        Add(new T_Domicilios_Residentes { Domicilio_ID = id, Nombre = "Ana Perez", Celular = "3311", Correo = "ana@x.com", Tipo = "Propietario" });
        Add(new T_Domicilios_Vehiculos { Domicilio_ID = id, Placas = "ABC-1234", Modelo = "Ford", Color = "Rojo", Tipo = "Automovil" });
        // The answers are the street, "1" and then the split list. For example, "Luis Gomez|3311"
        // reuses the seeded phone, so the duplicate is caught at the phone answer and the reply
        // stays at status 4.
        var reply = api.Walk("Representantes/" + action, "repdir-d" + calle, "repdir-rep5", 1, new[] { calle, "1" }.Concat(answers.Split('|')).ToArray());
        Assert.Equal(step, reply.Status());
        Assert.Contains("Ya se encuentra", reply.Texts());
    }

    [Theory]
    [InlineData("Representantes/CrearResidente", "repdir-rep6", "repdir-c6|1|Eva Diaz|3399|eva@x.com|Propietario|No")]
    [InlineData("Representantes/CrearVehiculos", "repdir-rep6", "repdir-c6|1|Nissan|Gris|QQQ-1|Automovil|No")]
    [InlineData("Directorio/CrearCategoria", "admin", "repdir Nunca|🚫|No")]
    [InlineData("Directorio/CrearContacto", "admin", "repdir Vacia|repdir Nadie|1|2|h|d|Si|No")]
    [InlineData("Directorio/EliminarContacto", "admin", "repdir Vacia|repdir Queda|No")]
    public void NoAtTheConfirmationWritesNothing(string route, string user, string answers)
    {
        using var db = new DataDBContext();
        // The five cases share these rows and may run in any order, so each seed is guarded and
        // only the first case to run creates them.
        if (!db.T_Representantes.Any(r => r.Usuario == "repdir-rep6")) House("repdir-c6", "1", "repdir-rep6");
        var cat = db.T_Directorio_Categorias.FirstOrDefault(c => c.Nombre == "repdir Vacia")?.ID ?? Category("repdir Vacia");
        if (!db.T_Directorio.Any(c => c.Nombre == "repdir Queda")) Contact(cat, "repdir Queda");
        // Sums the rows of the four tables these flows can write to. Comparing the sum before and
        // after catches any added or removed row.
        int Rows() => db.T_Domicilios_Residentes.Count() + db.T_Domicilios_Vehiculos.Count() + db.T_Directorio_Categorias.Count() + db.T_Directorio.Count();
        var before = Rows();
        // The chat name is built from the route without its slash, which gives each case its own
        // chat.
        var reply = api.Walk(route, "repdir-no" + route.Replace("/", ""), user, 1, answers.Split('|'));
        Assert.Contains("gustaria", reply.Texts());
        Assert.Equal(before, Rows());
        // The delete flow's contact must still exist after No.
        Assert.True(db.T_Directorio.Any(c => c.Nombre == "repdir Queda"));
    }
}
