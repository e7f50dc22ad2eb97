/*
 * Exercises the guard-house chat routes end to end through the shared api fixture. Each test seeds
 * its own houses, visit types and permits straight into the database with Add, drives a route
 * through a series of answers, and then checks the reply status and texts or reads the written
 * rows back with a fresh DataDBContext. Street names are unique per test (casetaRV, casetaPL and
 * so on), so the Single lookups on Casa find only that test's rows even though the collection
 * shares one database. Photo flows call Folders before uploading, so the TEMP and FINAL paths are
 * known when AssertMoved looks for the moved file.
 */
using System.Text.Json;
using Fraccionamiento.Models;
using Xunit;
using static Fraccionamiento.Tests.ReplyExtensions;

namespace Fraccionamiento.Tests;

/// <summary>The guard-house flows, each on houses, types and permits it seeds itself.</summary>
[Collection("api")]
public class CasetaTests(ApiFixture api)
{
    /// <summary>
    /// This is the username sent with every request, and AssertMoved also uses it as the subfolder
    /// name under both TEMP and FINAL.
    /// </summary>
    const string User = "caseta";

    /// <summary>A house "calle 1" with one resident and one car.</summary>
    static (T_Domicilios House, T_Domicilios_Residentes Resident, T_Domicilios_Vehiculos Car) Seed(string calle)
    {
        // Casa is always "1", so the flows address this house by the street plus "1". The card
        // tests expect "Al corriente" for this zero Morosidad.
        var house = Add(new T_Domicilios { Calle = calle, Casa = "1", Morosidad = 0 });
        // The resident name and plate are built from the street, which keeps them distinct between
        // tests: Seed("casetaPL") gives a name ending in "casetaPL" and plate "CASETAPL-77". The
        // plate is upper case so that ConsultarPlacaMatchesAnyCase can send it lowered.
        return (house, Add(new T_Domicilios_Residentes { Domicilio_ID = house.ID, Nombre = "Ana " + calle, Celular = "555", Tipo = "Propietario" }),
            Add(new T_Domicilios_Vehiculos { Domicilio_ID = house.ID, Placas = calle.ToUpper() + "-77", Modelo = "Tsuru", Color = "Rojo", Tipo = "Automovil" }));
    }

    /// <summary>
    /// By default the type is open from 00:00 to 23:59 and needs no permit (Permiso 0). Passing
    /// permiso 1 makes registration depend on a permit for the house.
    /// </summary>
    static T_Tipos_Visitas VisitType(string name, int permiso = 0, string from = "00:00", string to = "23:59")
        => Add(new T_Tipos_Visitas { Nombre = name, Horario_Inicio = from, Horario_Fin = to, Permiso = permiso, Emoji = "" });

    /// <summary>
    /// Dates are offsets in days from now, so the default window runs from yesterday to tomorrow
    /// and is current when the test runs. Uso 0 marks an unused permit. casa may be null, or an ID
    /// with no house, such as -1.
    /// </summary>
    static T_Permisos Permit(int? casa, int tipo, int uso = 0, int fromDays = -1, int toDays = 1)
        => Add(new T_Permisos { Casa_ID = casa, Tipo_ID = tipo, Uso = uso, Fecha_Inicio = DateTime.Now.AddDays(fromDays), Fecha_Final = DateTime.Now.AddDays(toDays), Comentarios = "", Nombre = "Juan Invitado" });

    /// <summary>The TEMP and FINAL photo folders named by T_Parametros (seeded with new temporary folders when missing).</summary>
    static (string Temp, string Final) Folders()
    {
        using var db = new DataDBContext();
        string Folder(string name)
        {
            // An existing row wins, so repeated calls and other tests share the same folders. Only
            // a missing parameter gets a fresh temporary directory with the "caseta" prefix.
            var row = db.T_Parametros.FirstOrDefault(p => p.Parametro == name);
            if (row == null) db.T_Parametros.Add(row = new T_Parametros { Parametro = name, Text = Directory.CreateTempSubdirectory("caseta").FullName });
            // The row is saved before its Text is returned, so a newly created parameter is
            // already stored when the route later handles the upload.
            db.SaveChanges();
            return row.Text;
        }
        return (Folder("IDENTIFICATION_PICTURE_LOCATION_TEMP_PATH"), Folder("IDENTIFICATION_PICTURE_LOCATION_FINAL_PATH"));
    }

    /// <summary>
    /// Caseta routes always use the fixed User. status is where the walk starts, and texts are the
    /// answers in order; with status 0 the first answer is the empty opening message.
    /// </summary>
    JsonElement Walk(string action, string chat, int status, params string[] texts) => api.Walk("Caseta/" + action, chat, User, status, texts);

    /// <summary>
    /// Sends one file with empty Text as the answer at the given status. The content is three dummy
    /// bytes; the assertions only look at the file name, which the entry stores as Identificacion.
    /// </summary>
    JsonElement Photo(string action, int status, string chat, string file)
        => api.Post("Caseta/" + action, new { Status = status, Text = "", Chatusername = chat, Username = User, UploadesFiles = new[] { new { FileName = file, Content = new byte[] { 1, 2, 3 } } } });

    /// <summary>Asserts the photo left TEMP/caseta and now sits in FINAL/caseta/entryId.</summary>
    static void AssertMoved((string Temp, string Final) folders, int entryId, string file)
    {
        // The expected path is built from FINAL, the user and the entry ID, for example
        // Final/caseta/42/vv.jpg for entry 42, so photos of different entries stay apart.
        Assert.True(File.Exists(Path.Combine(folders.Final, User, entryId.ToString(), file)));
        // The TEMP copy must be gone, so leaving a copy behind instead of moving the file fails
        // here.
        Assert.False(File.Exists(Path.Combine(folders.Temp, User, file)));
    }

    [Fact]
    public void ResidenteVehiculoRegistersEntry()
    {
        var (house, resident, car) = Seed("casetaRV");
        // The answers are the empty opener, street, house "1", plate and resident name, and the
        // reply is expected to reach status 5.
        Assert.Equal(5, Walk("Registrar_Residente_Vehiculo", "caseta-rv", 0, "", "casetaRV", "1", car.Placas, resident.Nombre).Status());
        using var db = new DataDBContext();
        // Single holds because the street belongs only to this test, so exactly one entry refers
        // to the house.
        var entry = db.T_Ingreso_Residentes_Vehiculo.Single(e => e.Casa == house.ID);
        Assert.Equal((car.ID, resident.ID), (entry.Vehiculo, entry.Residente_ID));
    }

    [Fact]
    public void ResidentePeatonRegistersEntry()
    {
        var (house, resident, _) = Seed("casetaRP");
        // The walk is the vehicle flow without the plate answer, so the expected final status is
        // one lower: 4 instead of 5.
        Assert.Equal(4, Walk("Registrar_Residente_Peaton", "caseta-rp", 0, "", "casetaRP", "1", resident.Nombre).Status());
        using var db = new DataDBContext();
        Assert.Equal(resident.ID, db.T_Ingreso_Residentes_Peaton.Single(e => e.Casa == house.ID).Residente);
    }

    [Fact]
    public void ConsultarCalleShowsHouseCard()
    {
        var (house, resident, car) = Seed("casetaCC");
        // The permit keeps its defaults (yesterday to tomorrow, unused), so the card is expected
        // to list it as "type, visitor name".
        Permit(house.ID, VisitType("casetaCC-tipo").ID);
        var card = Walk("Consultar_Calle", "caseta-cc", 0, "", "casetaCC", "1");
        Assert.Equal(3, card.Status());
        // Each fragment is checked on its own, so the order and the surrounding text of the card
        // do not matter.
        foreach (var part in new[] { "Calle: casetaCC", resident.Nombre, car.Placas, "casetaCC-tipo, Juan Invitado", "Al corriente" })
            Assert.Contains(part, card.Texts());
    }

    [Fact]
    public void ConsultarPlacaMatchesAnyCase()
    {
        var (_, resident, car) = Seed("casetaPL");
        // The plate was seeded in upper case (CASETAPL-77) and is sent lowered (casetapl-77), so a
        // match shows that the lookup ignores case.
        var card = Walk("Consultar_Placa", "caseta-pl", 0, "", car.Placas.ToLower());
        Assert.Equal(2, card.Status());
        Assert.Contains("Calle: casetaPL", card.Texts());
        Assert.Contains(resident.Nombre, card.Texts());
        // Starting at status 1 skips the opener, and an unknown plate is answered with a not-found
        // text.
        Assert.Contains("No se encontro", Walk("Consultar_Placa", "caseta-pl", 1, "NOPE-000").Texts());
    }

    [Fact]
    public void VisitaVehiculoRegistersEntryAndMovesPhoto()
    {
        // Folders is called first so that both parameter rows exist before the photo is uploaded.
        var folders = Folders();
        var (house, _, _) = Seed("casetaVV");
        var tipo = VisitType("casetaVV-libre");
        // The type is open all day and needs no permit, so after the street, house, type and
        // visitor name the flow stops at status 5 and asks for a photo.
        Assert.Equal(5, Walk("Registrar_Visita_Vehiculo", "caseta-vv", 0, "", "casetaVV", "1", tipo.Nombre, "Pedro Gomez").Status());
        // Uploading the photo at status 5 moves the flow on to 6.
        Assert.Equal(6, Photo("Registrar_Visita_Vehiculo", 5, "caseta-vv", "vv.jpg").Status());
        // Model, plates, color and vehicle type complete the entry, and the reply is expected at
        // status 10.
        Assert.Equal(10, Walk("Registrar_Visita_Vehiculo", "caseta-vv", 6, "Jetta", "VV-123", "Azul", "Motocicleta").Status());
        using var db = new DataDBContext();
        var entry = db.T_Ingreso_Visitas_Vehiculo.Single(e => e.Casa == house.ID);
        // Identificacion holds the uploaded file name, not a path.
        Assert.Equal((tipo.ID, "Pedro Gomez", "vv.jpg"), (entry.Tipo_ID, entry.Nombre, entry.Identificacion));
        // The visitor's car is a separate T_Vehiculos_Visita row, linked to the entry through
        // entry.Vehiculo.
        var car = db.T_Vehiculos_Visita.Single(v => v.ID == entry.Vehiculo);
        Assert.Equal(("Jetta", "VV-123", "Azul", "Motocicleta"), (car.Modelo, car.Placas, car.Color, car.Tipo));
        AssertMoved(folders, entry.ID, "vv.jpg");
    }

    [Fact]
    public void VisitTypeOutsideItsHoursIsRefused()
    {
        Seed("casetaHR");
        // A window that starts and ends at 00:00 is expected to refuse the type at whatever time
        // the test runs.
        var tipo = VisitType("casetaHR-cerrado", from: "00:00", to: "00:00");
        var reply = Walk("Registrar_Visita_Vehiculo", "caseta-hr", 0, "", "casetaHR", "1", tipo.Nombre);
        // The refusal comes at status 10, straight after the type answer, with no photo or car
        // steps.
        Assert.Equal(10, reply.Status());
        Assert.Contains("fuera de tiempo permitido", reply.Texts());
    }

    [Fact]
    public void PermitTypeNeedsPermitAndUsesItUp()
    {
        var (house, _, _) = Seed("casetaPM");
        // permiso 1 makes this type require a permit for the house.
        var tipo = VisitType("casetaPM-servicio", permiso: 1);
        var permit = Permit(house.ID, tipo.ID);
        // Starting at status 1 skips the opener. Status 4 means the permit was accepted and the
        // flow moved past the type step.
        Assert.Equal(4, Walk("Registrar_Visita_Vehiculo", "caseta-pm", 1, "casetaPM", "1", tipo.Nombre).Status());
        // Accepting the permit raised its Uso from 0 to 1, read here through a separate context.
        using (var db = new DataDBContext()) Assert.Equal(1, db.T_Permisos.Single(p => p.ID == permit.ID).Uso);
        // The same answers are sent again. The only permit is now used, so the type is refused and
        // the flow ends at 10.
        var again = Walk("Registrar_Visita_Vehiculo", "caseta-pm", 1, "casetaPM", "1", tipo.Nombre);
        Assert.Equal(10, again.Status());
        Assert.Contains("no existe un permiso", again.Texts());
    }

    [Fact]
    public void CodigoResidenteShowsHouseCard()
    {
        var (_, resident, car) = Seed("casetaCR");
        // A resident code is the street and the house joined by an underscore: casetaCR with house
        // 1 gives casetaCR_1.
        var card = Walk("Consultar_Codigo_Residente", "caseta-cr", 0, "", "casetaCR_1");
        Assert.Equal(2, card.Status());
        foreach (var part in new[] { "Calle: casetaCR", resident.Nombre, car.Placas })
            Assert.Contains(part, card.Texts());
    }

    [Fact]
    public void CodigoVisitaRegistersEntryWithPermitTypeAndUsesPermit()
    {
        var folders = Folders();
        var (house, _, _) = Seed("casetaCV");
        // There are two permits of different types, one for the car entry and one for the entry on
        // foot. Each scanned code carries its own permit ID.
        var byCar = Permit(house.ID, VisitType("casetaCV-auto").ID);
        var onFoot = Permit(house.ID, VisitType("casetaCV-pie").ID);
        const string chat = "caseta-cv", action = "Consultar_Codigo_Visita";
        // The code is the fixed prefix, street, house and permit ID joined by underscores. Then
        // come Si to confirm, the Vehiculo choice and the visitor name, which reach the photo step
        // at 5.
        Assert.Equal(5, Walk(action, chat, 0, "", $"Velleza_casetaCV_1_{byCar.ID}", "Si", "Vehiculo", "Maria Ruiz").Status());
        Assert.Equal(6, Photo(action, 5, chat, "cv1.jpg").Status());
        // After model, plates and color, answering Si returns the reply to status 1, ready for
        // another scan on the same chat.
        Assert.Equal(1, Walk(action, chat, 6, "Aveo", "CV-1", "Gris", "Si").Status());
        // This second scan starts at 1. Choosing Peaton leads to the photo step at 10 instead of
        // 5.
        Assert.Equal(10, Walk(action, chat, 1, $"Velleza_casetaCV_1_{onFoot.ID}", "Si", "Peaton", "Rosa Diaz").Status());
        // The photo for the visitor on foot, sent at 10, moves the flow on to 11.
        Assert.Equal(11, Photo(action, 10, chat, "cv2.jpg").Status());

        using var db = new DataDBContext();
        var car = db.T_Ingreso_Visitas_Vehiculo.Single(e => e.Casa == house.ID);
        // The entry takes its type from the permit, since no type answer was sent.
        Assert.Equal((byCar.Tipo_ID, "Maria Ruiz"), (car.Tipo_ID, car.Nombre));
        Assert.Equal("CV-1", db.T_Vehiculos_Visita.Single(v => v.ID == car.Vehiculo).Placas);
        var foot = db.T_Ingreso_Visitas_Peaton.Single(e => e.Casa == house.ID);
        Assert.Equal((onFoot.Tipo_ID, "Rosa Diaz", "cv2.jpg"), (foot.Tipo_ID, foot.Nombre, foot.Identificacion));
        // Both permits now show Uso 1, one for each entry.
        Assert.All(db.T_Permisos.Where(p => p.Casa_ID == house.ID), p => Assert.Equal(1, p.Uso));
        // Each photo ends up under the ID of its own entry.
        AssertMoved(folders, car.ID, "cv1.jpg");
        AssertMoved(folders, foot.ID, "cv2.jpg");
    }

    /// <summary>Each bad scan is refused and asks for another code (Status 1). "permit:" codes point at a permit
    /// seeded as named (used, early, expired, or of no house).</summary>
    [Theory]
    [InlineData("Consultar_Codigo_Residente", "casetaBC", "codigo es invalido")]
    [InlineData("Consultar_Codigo_Residente", "casetaBC_99", "domicilio no existe")]
    [InlineData("Consultar_Codigo_Visita", "Velleza_casetaBC_1", "codigo es invalido")]
    [InlineData("Consultar_Codigo_Visita", "Velleza_casetaBC_1_0", "codigo es invalido")]
    [InlineData("Consultar_Codigo_Visita", "permit:nohouse", "domicilio no existe")]
    [InlineData("Consultar_Codigo_Visita", "permit:used", "ya fue utilizado")]
    [InlineData("Consultar_Codigo_Visita", "permit:early", "aun no es hora")]
    [InlineData("Consultar_Codigo_Visita", "permit:expired", "expirado")]
    public void BadCodeIsRefusedAndScanRepeats(string action, string code, string refusal)
    {
        // The "permit:" cases need a real permit ID, so they seed a house and a permit and then
        // rewrite the code into a well-formed visit code.
        if (code.StartsWith("permit:"))
        {
            // code[7..] drops "permit:", so the house number is the case name, such as "used".
            // This keeps each case's house distinct on the shared street.
            var house = Add(new T_Domicilios { Calle = "casetaBC", Casa = code[7..], Morosidad = 0 });
            // Case by case: nohouse points at house -1, used sets Uso 1, early starts tomorrow (+1
            // day) and expired ends yesterday (-1 day). Otherwise the window runs from -2 to +2
            // days around now.
            var permit = Permit(code == "permit:nohouse" ? -1 : house.ID, VisitType("casetaBC-" + code).ID, code == "permit:used" ? 1 : 0,
                code == "permit:early" ? 1 : -2, code == "permit:expired" ? -1 : 2);
            // The code takes the same form as a generated visit code, with the case name as the
            // house and the new permit's ID last.
            code = $"Velleza_casetaBC_{house.Casa}_{permit.ID}";
        }
        // Every refusal, whatever its reason, is expected to leave the status at 1 so that the
        // guard scans again.
        var reply = Walk(action, "caseta-bc", 0, "", code);
        Assert.Equal(1, reply.Status());
        Assert.Contains(refusal, reply.Texts());
    }
}
