/*
 * Runs a step-by-step chat conversation in which a resident looks up a summary of their home:
 * street and house, the residents with phone links, the vehicles, the one-time and temporary
 * permits valid right now, and the maintenance payment status. Each request's Status picks a step,
 * and each reply sets Parameters.Status to the step that reads the answer to the question it asks,
 * with -1 ending the flow. A user linked to one home gets the summary at once; a user linked to
 * several is asked for a street (step 1) and then a house (step 2). The chosen street and house
 * are saved in T_Variables, keyed by chat, user and flow name, so that a later request can read
 * them back. After any summary, step 3 restarts the lookup on "Si" and ends the flow otherwise.
 */
using Fraccionamiento.Classes;
using Fraccionamiento.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.EntityFrameworkCore;
using System.Net;

namespace Fraccionamiento.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public partial class ResidentesController : ControllerBase
    {
        /// <summary>
        /// The injected database context serves every query and save in the action; the controller
        /// never disposes it.
        /// </summary>
        private readonly DataDBContext db;

        public ResidentesController(DataDBContext context)
        {
            db = context;
        }

        /// <summary>
        /// The class route plus [action] make this endpoint POST
        /// api/Residentes/Consultar_Domicilio, with the whole chat message bound from the JSON
        /// body.
        /// </summary>
        [HttpPost("[action]")]
        public async Task<ActionResult> Consultar_Domicilio([FromBody]Classes.Message Body)
        {
            // Every branch fills this one response object: Answers holds the bot's messages,
            // Question holds optional buttons, and Parameters.Status holds the next step; each
            // branch then returns it with HTTP 200, including on errors.
            Classes.Return Response_Api = new Classes.Return();
            List<Return.Message> Answers = new List<Return.Message>();
            // Options is shared by the street and house branches, which each append one button per
            // choice.
            List<Return.Entry._List._Options> Options = new List<Return.Entry._List._Options>();
            try
            {
                // Step 0 is the entry point: the count of residence links found for the user
                // decides between ending the flow, showing one home directly, or asking for a
                // street.
                if (Body.Status == 0)
                {
                    // Links are matched on Correo equal to the chat Username, and a user gets one
                    // row per home they belong to, so the count equals their number of homes.
                    List<T_Domicilios_Residentes> Residentes = await db.T_Domicilios_Residentes.Where(u => u.Correo == Body.Username).ToListAsync();
                    if (Residentes.Count == 0)
                    {
                        // With no link the flow ends at once with status -1, because there is no
                        // home to describe.
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Su usuario no esta asignado a ningun domicilio o no se ha registrado en la app, si esto es un error contacte a su administrador porfavor" } });
                        Response_Api.Answers = Answers;
                        Response_Api.Parameters = new Return.Options { Status = -1 };
                        return Ok(Response_Api);
                    }
                    else if(Residentes.Count == 1)
                    {
                        // The one link's Domicilio_ID selects the home; the vehicles, residents
                        // and permits below are all filtered by this home's ID.
                        T_Domicilios Domicilio = await db.T_Domicilios.Where(u => u.ID == Residentes.FirstOrDefault().Domicilio_ID).FirstOrDefaultAsync();
                        List<T_Domicilios_Vehiculos> Vehiculos = await db.T_Domicilios_Vehiculos.Where(u => u.Domicilio_ID == Domicilio.ID).ToListAsync();
                        // This lists every resident of the home, not just the caller, so the
                        // summary shows all household contacts.
                        List<T_Domicilios_Residentes> ResidentesDomicilio = await db.T_Domicilios_Residentes.Where(u => u.Domicilio_ID == Domicilio.ID).ToListAsync();
                        string ResidentesNombres = "";
                        foreach(T_Domicilios_Residentes residente in ResidentesDomicilio)
                        {
                            // Every stored value is HTML-encoded before it goes into the markup.
                            // For example, Nombre "Ana" and Celular "555" give Ana(<a
                            // href="tel:555">555</a>)<br>, where the number is both the tel: link
                            // target and its text.
                            ResidentesNombres += WebUtility.HtmlEncode(residente.Nombre) +"(<a href=\"tel:"+ WebUtility.HtmlEncode(residente.Celular) + "\">" + WebUtility.HtmlEncode(residente.Celular) + "</a>)<br>";
                        }
                        string VehiculosNombres = "";
                        foreach(T_Domicilios_Vehiculos vehiculo in Vehiculos)
                        {
                            // Each vehicle becomes one line, plates first and then model and
                            // colour in parentheses, e.g. ABC123(Sentra Rojo)<br>.
                            VehiculosNombres += WebUtility.HtmlEncode(vehiculo.Placas)+"("+WebUtility.HtmlEncode(vehiculo.Modelo) + " " + WebUtility.HtmlEncode(vehiculo.Color)+")<br>";
                        }
                        // One-time permits count only when the server's local DateTime.Now falls
                        // inside Fecha_Inicio..Fecha_Final, both ends inclusive, and Uso equals 0;
                        // the home is matched through Casa_ID.
                        List<T_Permisos> Permisos = await db.T_Permisos.Where(u => (DateTime.Now >= u.Fecha_Inicio && DateTime.Now <= u.Fecha_Final) && (u.Uso == 0) && u.Casa_ID == Domicilio.ID).ToListAsync();
                        string PermisosNombres = "";
                        foreach(T_Permisos Permiso in Permisos)
                        {
                            // A separate query per permit fetches the visit type, whose Nombre
                            // starts the permit's line.
                            T_Tipos_Visitas Tipo = await db.T_Tipos_Visitas.Where(u => u.ID == Permiso.Tipo_ID).FirstOrDefaultAsync();
                            string Comentario = "";
                            // A comment is added in parentheses only when the text is non-empty,
                            // so permits without one get no empty "()".
                            if(Permiso.Comentarios.Length > 0)
                            {
                                Comentario = " ("+WebUtility.HtmlEncode(Permiso.Comentarios)+")";
                            }
                            // For example, type "Visita", name "Juan" and comment "taxi" give
                            // Visita, Juan (taxi)<br>.
                            PermisosNombres += WebUtility.HtmlEncode(Tipo.Nombre) + ", " + WebUtility.HtmlEncode(Permiso.Nombre)+ Comentario + "<br>";
                        }
                        // Temporary permits use the same inclusive date window and home filter but
                        // have no Uso condition.
                        List<T_Permisos_Temporales> PermisosTemporales = await db.T_Permisos_Temporales.Where(u => (DateTime.Now >= u.Fecha_Inicio && DateTime.Now <= u.Fecha_Final) && u.Casa_ID == Domicilio.ID).ToListAsync();
                        string PermisosTemporalesNombres = "";
                        foreach (T_Permisos_Temporales Permiso in PermisosTemporales)
                        {
                            T_Tipos_Visitas Tipo = await db.T_Tipos_Visitas.Where(u => u.ID == Permiso.Tipo_ID).FirstOrDefaultAsync();
                            string Comentario = "";
                            if (Permiso.Comentarios.Length > 0)
                            {
                                Comentario = " (" + WebUtility.HtmlEncode(Permiso.Comentarios) + ")";
                            }
                            PermisosTemporalesNombres += WebUtility.HtmlEncode(Tipo.Nombre) + ", " + WebUtility.HtmlEncode(Permiso.Nombre) + Comentario + "<br>";
                        }
                        string Status = "";
                        // Morosidad 0 means up to date; any other value, positive or negative,
                        // shows the overdue label.
                        if (Domicilio.Morosidad == 0)
                        {
                            Status = "✅ Al corriente ✅";
                        }
                        else
                        {
                            Status = "❌ Moroso ❌";
                        }
                        // The permit headers are added only when a list has entries, so a section
                        // with no permits disappears from the summary. The resident and vehicle
                        // headers further down always appear, even when their lists are empty.
                        if(PermisosNombres.Length > 0)
                        {
                            PermisosNombres = "🎟 Permisos unicos<br>" + PermisosNombres + "<br><br>";
                        }
                        if(PermisosTemporalesNombres.Length > 0)
                        {
                            PermisosTemporalesNombres = "🎫 Permisos temporales<br>" + PermisosTemporalesNombres + "<br><br>";
                        }
                        // The sections always come in this order: location, residents, vehicles,
                        // one-time permits, temporary permits, maintenance. The text ends with the
                        // repeat question, which the Si/No buttons answer.
                        string Resultado = "🏠 Informacion del domicilio<br><br>📍 Ubicacion<br>🛣 Calle: " + WebUtility.HtmlEncode(Domicilio.Calle) + "<br>🏡 Casa: " + WebUtility.HtmlEncode(Domicilio.Casa) + "<br><br>🛌 Residentes<br>" + ResidentesNombres + "<br>🚙 Vehiculos<br>" + VehiculosNombres + "<br>"+PermisosNombres+PermisosTemporalesNombres + "🧰 Mantenimiento: " + Status + "<br><br>Te gustaria consultar de nuevo?";
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = Resultado } });
                        // The Si/No buttons together with status 3 send the user's answer to the
                        // repeat branch further down.
                        Response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = new List<Return.Entry._List._Options> { new Return.Entry._List._Options { Value = "Si" }, new Return.Entry._List._Options { Value = "No" } } } };
                        Response_Api.Parameters = new Return.Options { Status = 3 };
                        Response_Api.Answers = Answers;
                        return Ok(Response_Api);
                    }
                    else
                    {
                        // With two or more homes the user must first pick a street; status 1 makes
                        // the next request store that choice and list the houses.
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Selecciona la calle" } });
                        List<string> ListadoCalles = new List<string>();
                        foreach (var item in Residentes)
                        {
                            // One query per link fetches that home's street, so the number of
                            // queries grows with the number of homes.
                            T_Domicilios Domicilio = await db.T_Domicilios.Where(u => u.ID == item.Domicilio_ID).FirstOrDefaultAsync();
                            ListadoCalles.Add(Domicilio.Calle);
                        }
                        // Distinct collapses repeated streets, so two houses on the same street
                        // give one button; buttons keep the order in which the streets first
                        // appear.
                        foreach (var Calle in ListadoCalles.Distinct())
                        {
                            Options.Add(new Return.Entry._List._Options { Value = Calle });
                        }
                        Response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = Options } };
                        Response_Api.Answers = Answers;
                        Response_Api.Parameters = new Fraccionamiento.Classes.Return.Options { Status = 1 };
                        return Ok(Response_Api);
                    }
                }
                else if (Body.Status == 1)
                {
                    // Step 1 receives the chosen street in Body.Text and upserts it as the "Calle"
                    // variable for this chat, user and flow, updating the row when one exists so
                    // that no second row is added.
                    T_Variables _Variable_Calle = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Residentes_Generar_Reportar_Incidencia" && u.Name == "Calle" && u.User == Body.Username).FirstOrDefaultAsync();
                    if (_Variable_Calle == null)
                    {
                        _Variable_Calle = new T_Variables { Chat = Body.Chatusername, Flow = "Residentes_Generar_Reportar_Incidencia", Name = "Calle", User = Body.Username, Text = Body.Text };
                        db.T_Variables.Add(_Variable_Calle);
                    }
                    else
                    {
                        _Variable_Calle.Text = Body.Text;
                    }
                    // The save has to happen here because step 2 runs in a later request and reads
                    // the street back from the database, not from memory.
                    await db.SaveChangesAsync();
                    List<T_Domicilios_Residentes> Residentes = await db.T_Domicilios_Residentes.Where(u => u.Correo == Body.Username).ToListAsync();
                    List<string> ListadoCasas = new List<string>();
                    foreach (var item in Residentes)
                    {
                        // The street filter keeps only the user's own homes on the chosen street;
                        // homes on other streets come back null and are skipped.
                        T_Domicilios Domicilio = await db.T_Domicilios.Where(u => u.ID == item.Domicilio_ID && u.Calle == Body.Text).FirstOrDefaultAsync();
                        if (Domicilio != null)
                        {
                            ListadoCasas.Add(Domicilio.Casa);
                        }
                    }
                    // House labels that parse as int are sorted by numeric value and the rest are
                    // kept in their original order after them, so ["10","B","2","A"] becomes
                    // ["2","10","B","A"]. A label like "12A", or one too large for int, counts as
                    // non-numeric.
                    var listaCasasNumericas = ListadoCasas
                        .Where(item => int.TryParse(item, out _)) // Filtra solo los elementos que pueden convertirse a entero
                        .OrderBy(item => int.Parse(item)) // Ordena ascendentemente los elementos numericos
                        .ToList();

                    var listaCasasAlfabeticas = ListadoCasas
                        .Where(item => !int.TryParse(item, out _)) // Filtra los elementos que no pueden convertirse a entero
                        .ToList();

                    // Concat puts every numeric label before any text label, and the resulting
                    // order is the order of the house buttons.
                    var listaFinalCasas = listaCasasNumericas.Concat(listaCasasAlfabeticas).ToList();
                    foreach (var Casa in listaFinalCasas)
                    {
                        Options.Add(new Return.Entry._List._Options { Value = Casa });
                    }
                    Response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = Options } };
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Selecciona el domicilio" } });
                    Response_Api.Answers = Answers;
                    // Status 2 sends the chosen house label to the branch that saves it and
                    // resolves the home.
                    Response_Api.Parameters = new Return.Options { Status = 2 };
                    return Ok(Response_Api);
                }else if(Body.Status == 2)
                {
                    // Step 2 stores Body.Text as the "Casa" variable with the same upsert pattern
                    // used for the street.
                    T_Variables Casa = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Residentes_Generar_Reportar_Incidencia" && u.Name == "Casa" && u.User == Body.Username).FirstOrDefaultAsync();
                    if (Casa == null)
                    {
                        Casa = new T_Variables { Chat = Body.Chatusername, Flow = "Residentes_Generar_Reportar_Incidencia", Name = "Casa", User = Body.Username, Text = Body.Text };
                        db.T_Variables.Add(Casa);
                    }
                    else
                    {
                        Casa.Text = Body.Text;
                    }
                    await db.SaveChangesAsync();
                    // The street saved by step 1 is read back under the same chat, user and flow
                    // keys that were used to write it.
                    T_Variables Calle = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Residentes_Generar_Reportar_Incidencia" && u.Name == "Calle" && u.User == Body.Username).FirstOrDefaultAsync();
                    // The home must match both the house and the street labels, and the Any
                    // subquery also requires this user to be linked to it, so a typed label cannot
                    // select someone else's home.
                    T_Domicilios Domicilio = await db.T_Domicilios.Where(u => u.Casa == Casa.Text && u.Calle == Calle.Text && db.T_Domicilios_Residentes.Any(r => r.Correo == Body.Username && r.Domicilio_ID == u.ID)).FirstOrDefaultAsync();
                    // When nothing matches, the same step is asked again with status 2, but
                    // without buttons, so the user has to type the house label.
                    if (Domicilio == null)
                    {
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "⚠️No se encontro el domicilio, selecciona el domicilio" } });
                        Response_Api.Answers = Answers;
                        Response_Api.Parameters = new Return.Options { Status = 2 };
                        return Ok(Response_Api);
                    }
                    // From here on, the summary is built exactly as in the single-home path of
                    // step 0, for the home chosen here.
                    List<T_Domicilios_Vehiculos> Vehiculos = await db.T_Domicilios_Vehiculos.Where(u => u.Domicilio_ID == Domicilio.ID).ToListAsync();
                    List<T_Domicilios_Residentes> ResidentesDomicilio = await db.T_Domicilios_Residentes.Where(u => u.Domicilio_ID == Domicilio.ID).ToListAsync();
                    string ResidentesNombres = "";
                    foreach (T_Domicilios_Residentes residente in ResidentesDomicilio)
                    {
                        // The markup here is the same as in the step 0 summary, so a change to
                        // this format has to be made in all three copies to keep replies
                        // consistent.
                        ResidentesNombres += WebUtility.HtmlEncode(residente.Nombre) + "(<a href=\"tel:" + WebUtility.HtmlEncode(residente.Celular) + "\">" + WebUtility.HtmlEncode(residente.Celular) + "</a>)<br>";
                    }
                    string VehiculosNombres = "";
                    foreach (T_Domicilios_Vehiculos vehiculo in Vehiculos)
                    {
                        VehiculosNombres += WebUtility.HtmlEncode(vehiculo.Placas) + "(" + WebUtility.HtmlEncode(vehiculo.Modelo) + " " + WebUtility.HtmlEncode(vehiculo.Color) + ")<br>";
                    }
                    // The permit filters are the same as in step 0: the server's local time must
                    // fall inside the inclusive window, and one-time permits also need Uso equal
                    // to 0.
                    List<T_Permisos> Permisos = await db.T_Permisos.Where(u => (DateTime.Now >= u.Fecha_Inicio && DateTime.Now <= u.Fecha_Final) && (u.Uso == 0) && u.Casa_ID == Domicilio.ID).ToListAsync();
                    string PermisosNombres = "";
                    foreach (T_Permisos Permiso in Permisos)
                    {
                        T_Tipos_Visitas Tipo = await db.T_Tipos_Visitas.Where(u => u.ID == Permiso.Tipo_ID).FirstOrDefaultAsync();
                        string Comentario = "";
                        if (Permiso.Comentarios.Length > 0)
                        {
                            Comentario = " (" + WebUtility.HtmlEncode(Permiso.Comentarios) + ")";
                        }
                        PermisosNombres += WebUtility.HtmlEncode(Tipo.Nombre) + ", " + WebUtility.HtmlEncode(Permiso.Nombre) + Comentario + "<br>";
                    }
                    // Temporary permits again have no Uso filter, only the date window and the
                    // home.
                    List<T_Permisos_Temporales> PermisosTemporales = await db.T_Permisos_Temporales.Where(u => (DateTime.Now >= u.Fecha_Inicio && DateTime.Now <= u.Fecha_Final) && u.Casa_ID == Domicilio.ID).ToListAsync();
                    string PermisosTemporalesNombres = "";
                    foreach (T_Permisos_Temporales Permiso in PermisosTemporales)
                    {
                        T_Tipos_Visitas Tipo = await db.T_Tipos_Visitas.Where(u => u.ID == Permiso.Tipo_ID).FirstOrDefaultAsync();
                        string Comentario = "";
                        if (Permiso.Comentarios.Length > 0)
                        {
                            Comentario = " (" + WebUtility.HtmlEncode(Permiso.Comentarios) + ")";
                        }
                        PermisosTemporalesNombres += WebUtility.HtmlEncode(Tipo.Nombre) + ", " + WebUtility.HtmlEncode(Permiso.Nombre) + Comentario + "<br>";
                    }
                    string Status = "";
                    // Only Morosidad 0 is shown as up to date.
                    if (Domicilio.Morosidad == 0)
                    {
                        Status = "✅ Al corriente ✅";
                    }
                    else
                    {
                        Status = "❌ Moroso ❌";
                    }
                    if (PermisosNombres.Length > 0)
                    {
                        PermisosNombres = "🎟 Permisos unicos<br>" + PermisosNombres + "<br><br>";
                    }
                    if (PermisosTemporalesNombres.Length > 0)
                    {
                        PermisosTemporalesNombres = "🎫 Permisos temporales<br>" + PermisosTemporalesNombres + "<br><br>";
                    }
                    // The sections come in the same order as the step 0 summary; only the home
                    // lookup before them differs.
                    string Resultado = "🏠 Informacion del domicilio<br><br>📍 Ubicacion<br>🛣 Calle: " + WebUtility.HtmlEncode(Domicilio.Calle) + "<br>🏡 Casa: " + WebUtility.HtmlEncode(Domicilio.Casa) + "<br><br>🛌 Residentes<br>" + ResidentesNombres + "<br>🚙 Vehiculos<br>"+VehiculosNombres+"<br>"+PermisosNombres + PermisosTemporalesNombres + "🧰 Mantenimiento: " + Status + "<br><br>Te gustaria consultar de nuevo?";
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = Resultado } });
                    Response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = new List<Return.Entry._List._Options> { new Return.Entry._List._Options { Value = "Si" }, new Return.Entry._List._Options { Value = "No" } } } };
                    // Status 3 again routes the Si/No answer to the repeat branch.
                    Response_Api.Parameters = new Return.Options { Status = 3 };
                    Response_Api.Answers = Answers;
                    return Ok(Response_Api);
                }
                else if (Body.Status == 3)
                {
                    // Only the exact, case-sensitive text "Si" restarts; "si", "No" or anything
                    // else ends the flow.
                    if (Body.Text == "Si")
                    {
                        // The restart repeats the step 0 lookup against current data, so homes
                        // added or removed since the last query are taken into account, and users
                        // with several homes go back to choosing a street.
                        List<T_Domicilios_Residentes> Residentes = await db.T_Domicilios_Residentes.Where(u => u.Correo == Body.Username).ToListAsync();
                        if (Residentes.Count == 0)
                        {
                            // A user whose links were removed since the first query ends the flow
                            // here.
                            Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Su usuario no esta asignado a ningun domicilio o no se ha registrado en la app, si esto es un error contacte a su administrador porfavor" } });
                            Response_Api.Answers = Answers;
                            Response_Api.Parameters = new Return.Options { Status = -1 };
                            return Ok(Response_Api);
                        }
                        else if (Residentes.Count == 1)
                        {
                            // With one home the summary is shown again, built the same way as in
                            // step 0.
                            T_Domicilios Domicilio = await db.T_Domicilios.Where(u => u.ID == Residentes.FirstOrDefault().Domicilio_ID).FirstOrDefaultAsync();
                            List<T_Domicilios_Vehiculos> Vehiculos = await db.T_Domicilios_Vehiculos.Where(u => u.Domicilio_ID == Domicilio.ID).ToListAsync();
                            List<T_Domicilios_Residentes> ResidentesDomicilio = await db.T_Domicilios_Residentes.Where(u => u.Domicilio_ID == Domicilio.ID).ToListAsync();
                            string ResidentesNombres = "";
                            foreach (T_Domicilios_Residentes residente in ResidentesDomicilio)
                            {
                                ResidentesNombres += WebUtility.HtmlEncode(residente.Nombre) + "(<a href=\"tel:" + WebUtility.HtmlEncode(residente.Celular) + "\">" + WebUtility.HtmlEncode(residente.Celular) + "</a>)<br>";
                            }
                            string VehiculosNombres = "";
                            foreach (T_Domicilios_Vehiculos vehiculo in Vehiculos)
                            {
                                VehiculosNombres += WebUtility.HtmlEncode(vehiculo.Placas) + "(" + WebUtility.HtmlEncode(vehiculo.Modelo) + " " + WebUtility.HtmlEncode(vehiculo.Color) + ")<br>";
                            }
                            // The same inclusive date window applies, checked against the server
                            // time of this new request, so a permit can drop out between two
                            // lookups.
                            List<T_Permisos> Permisos = await db.T_Permisos.Where(u => (DateTime.Now >= u.Fecha_Inicio && DateTime.Now <= u.Fecha_Final) && (u.Uso == 0) && u.Casa_ID == Domicilio.ID).ToListAsync();
                            string PermisosNombres = "";
                            foreach (T_Permisos Permiso in Permisos)
                            {
                                T_Tipos_Visitas Tipo = await db.T_Tipos_Visitas.Where(u => u.ID == Permiso.Tipo_ID).FirstOrDefaultAsync();
                                string Comentario = "";
                                if (Permiso.Comentarios.Length > 0)
                                {
                                    Comentario = " (" + WebUtility.HtmlEncode(Permiso.Comentarios) + ")";
                                }
                                PermisosNombres += WebUtility.HtmlEncode(Tipo.Nombre) + ", " + WebUtility.HtmlEncode(Permiso.Nombre) + Comentario + "<br>";
                            }
                            List<T_Permisos_Temporales> PermisosTemporales = await db.T_Permisos_Temporales.Where(u => (DateTime.Now >= u.Fecha_Inicio && DateTime.Now <= u.Fecha_Final) && u.Casa_ID == Domicilio.ID).ToListAsync();
                            string PermisosTemporalesNombres = "";
                            foreach (T_Permisos_Temporales Permiso in PermisosTemporales)
                            {
                                T_Tipos_Visitas Tipo = await db.T_Tipos_Visitas.Where(u => u.ID == Permiso.Tipo_ID).FirstOrDefaultAsync();
                                string Comentario = "";
                                if (Permiso.Comentarios.Length > 0)
                                {
                                    Comentario = " (" + WebUtility.HtmlEncode(Permiso.Comentarios) + ")";
                                }
                                PermisosTemporalesNombres += WebUtility.HtmlEncode(Tipo.Nombre) + ", " + WebUtility.HtmlEncode(Permiso.Nombre) + Comentario + "<br>";
                            }
                            string Status = "";
                            // The same maintenance rule applies: only 0 is shown as up to date.
                            if (Domicilio.Morosidad == 0)
                            {
                                Status = "✅ Al corriente ✅";
                            }
                            else
                            {
                                Status = "❌ Moroso ❌";
                            }
                            if (PermisosNombres.Length > 0)
                            {
                                PermisosNombres = "🎟 Permisos unicos<br>" + PermisosNombres + "<br><br>";
                            }
                            if (PermisosTemporalesNombres.Length > 0)
                            {
                                PermisosTemporalesNombres = "🎫 Permisos temporales<br>" + PermisosTemporalesNombres + "<br><br>";
                            }
                            string Resultado = "🏠 Informacion del domicilio<br><br>📍 Ubicacion<br>🛣 Calle: " + WebUtility.HtmlEncode(Domicilio.Calle) + "<br>🏡 Casa: " + WebUtility.HtmlEncode(Domicilio.Casa) + "<br><br>🛌 Residentes<br>" + ResidentesNombres + "<br>🚙 Vehiculos<br>" + VehiculosNombres + "<br>" + PermisosNombres + PermisosTemporalesNombres + "🧰 Mantenimiento: " + Status + "<br><br>Te gustaria consultar de nuevo?";
                            Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = Resultado } });
                            // The reply offers the repeat question again, so the user can keep
                            // looping through step 3.
                            Response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = new List<Return.Entry._List._Options> { new Return.Entry._List._Options { Value = "Si" }, new Return.Entry._List._Options { Value = "No" } } } };
                            Response_Api.Parameters = new Return.Options { Status = 3 };
                            Response_Api.Answers = Answers;
                            return Ok(Response_Api);
                        }
                        else
                        {
                            // With several homes the flow goes back to step 1 by asking for the
                            // street again.
                            Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Selecciona la calle" } });
                            List<string> ListadoCalles = new List<string>();
                            foreach (var item in Residentes)
                            {
                                T_Domicilios Domicilio = await db.T_Domicilios.Where(u => u.ID == item.Domicilio_ID).FirstOrDefaultAsync();
                                ListadoCalles.Add(Domicilio.Calle);
                            }
                            // Repeated streets are shown only once, in order of first appearance,
                            // as in step 0.
                            foreach (var Calle in ListadoCalles.Distinct())
                            {
                                Options.Add(new Return.Entry._List._Options { Value = Calle });
                            }
                            Response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = Options } };
                            Response_Api.Answers = Answers;
                            Response_Api.Parameters = new Fraccionamiento.Classes.Return.Options { Status = 1 };
                            return Ok(Response_Api);
                        }
                    }
                    else
                    {
                        // Any answer other than "Si" ends the conversation with status -1.
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Flujo terminado" } });
                        Response_Api.Parameters = new Return.Options { Status = -1 };
                        Response_Api.Answers = Answers;
                        return Ok(Response_Api);
                    }
                }
                else
                {
                    // A Status outside 0 to 3 is not an error; it ends the flow normally with the
                    // same closing message.
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Flujo terminado" } });
                    Response_Api.Parameters = new Return.Options { Status = -1 };
                    Response_Api.Answers = Answers;
                    return Ok(Response_Api);
                }
            }
            catch (Exception ex)
            {
                // Any exception raised in the steps above lands here, and its message is sent to
                // the chat followed by the closing message. Status -1 ends the flow, so the user
                // has to start over at step 0.
                Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Ocurrio un error en el flujo "+ex.Message } });
                Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Flujo terminado" } });
                Response_Api.Parameters = new Return.Options { Status = -1 };
                Response_Api.Answers = Answers;
                return Ok(Response_Api);
            }
            
        }
    }
}
