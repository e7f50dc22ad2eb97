/*
 * Serves chatbot conversation steps over HTTP for users listed in T_Representantes. Those users
 * can look up a home on one of their assigned streets, or register residents and vehicles for it.
 * Each action is a small state machine: the client posts a Classes.Message whose Status names the
 * current step and whose Text holds the user's last answer, and the reply's Parameters.Status
 * names the next step, with -1 ending the flow. Answers collected across requests are kept in
 * T_Variables rows keyed by chat, user, flow name and variable name, so later steps can read back
 * earlier choices. Every step that receives a street choice first passes it through
 * CalleNoAsignada.
 */
using Fraccionamiento.Classes;
using Fraccionamiento.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Net;

namespace Fraccionamiento.Controllers
{
    /// <summary>
    /// The route template resolves to api/Representantes, and each action's "[action]" template
    /// appends the method name. Clients therefore POST to paths such as
    /// api/Representantes/Consultar_Calle or api/Representantes/CrearVehiculos.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class RepresentantesController : ControllerBase
    {

        /// <summary>
        /// One context serves every step of every flow in a request. Each step commits its own
        /// changes with SaveChanges before replying, so the next request, which is a separate HTTP
        /// call, can see them.
        /// </summary>
        private readonly DataDBContext db;

        /// <summary>
        /// The context comes from dependency injection; the controller only keeps the reference and
        /// never disposes it.
        /// </summary>
        public RepresentantesController(DataDBContext context)
        {
            db = context;
        }

        // The street answered at step 1 must be one of the user's own (T_Representantes); else the flow ends
        private async Task<ActionResult> CalleNoAsignada(Classes.Message Body)
        {
            // A match needs a T_Representantes row with both this user and this exact street text.
            // The comparison runs in the database, so letter case follows the database collation.
            if (await db.T_Representantes.AnyAsync(u => u.Usuario == Body.Username && u.Calle == Body.Text))
            {
                // Null tells the caller that the street is accepted and its step should go on. Any
                // non-null result is a finished reply that callers return unchanged.
                return null;
            }

            // A rejection goes out as HTTP 200 with status -1, the same shape the flows use to end
            // a conversation. It carries no Question, so no options are offered.
            Classes.Return Response_Api = new Classes.Return();
            Response_Api.Answers = new List<Classes.Return.Message>() { new() { Text = new() { Text = "No cuentas con esa calle asignada, porfavor contacta a tu administrador" } } };
            Response_Api.Parameters = new Classes.Return.Options() { Status = -1 };
            return Ok(Response_Api);
        }

        //Flows

        [HttpPost("[action]")]
        public async Task<ActionResult> Consultar_Calle([FromBody] Classes.Message Body)
        {
            // Step dispatcher for the house lookup flow: 0 lists the user's streets, 1 stores the
            // chosen street and lists its houses, 2 shows the house report, and 3 either restarts
            // at the street list or ends. The reply, the answers and the option list are built
            // fresh for every request.
            Classes.Return Response_Api = new Classes.Return();
            List<Classes.Return.Message> Answers = new List<Classes.Return.Message>();
            List<Classes.Return.Entry._List._Options> Options = new List<Classes.Return.Entry._List._Options>();

            // Any exception from a step lands in the catch block, including a lookup that finds no
            // row and is then dereferenced. That block still replies with HTTP 200 and status -1.
            try
            {

                // Step 0 needs no stored state; it reads only the user's street assignments.
                if(Body.Status == 0)
                {
                    // Distinct drops repeated assignments of the same street. The database OrderBy
                    // gives a text order, which the numeric pass below partly replaces.
                    List<string> NumerosCalles = await db.T_Representantes
                        .Where(u => u.Usuario == Body.Username )
                        .Select(u => u.Calle)
                        .Distinct()
                        .OrderBy(u => u)
                        .ToListAsync();

                    // With no assigned street there is nothing to choose, so the flow ends at once
                    // rather than sending an empty option list.
                    if (NumerosCalles.Count == 0)
                    {
                        Answers.Add(
                            new Classes.Return.Message()
                            {
                                Text = new Classes.Return.Message._Text()
                                {
                                    Text = "No cuentas con ninguna calle asignada, porfavor contacta a tu administrador"
                                }
                            }
                        );

                        Response_Api.Parameters = new Classes.Return.Options()
                        {
                            Status = -1
                        };

                        Response_Api.Answers = Answers;
                        return Ok(Response_Api);
                    }

                    // Entries that int.TryParse accepts are re-sorted by value, so streets "1",
                    // "10", "2" come out as 1, 2, 10 rather than the text order 1, 10, 2. TryParse
                    // allows a sign and surrounding spaces, so " 3" and "-1" count as numbers.
                    // Text beyond int range, such as "99999999999", does not.
                    List<string> Numeros = NumerosCalles
                        .Where(item => int.TryParse(item, out _)) 
                        .OrderBy(item => int.Parse(item))  
                        .ToList();

                    // Non-numeric entries keep the database text order, because Where filters
                    // without reordering.
                    List<string> SinNumeros = NumerosCalles
                        .Where(item => !int.TryParse(item, out _))
                        .ToList();

                    // Numbers always come first. For street texts "10", "2", "Norte", "1" the
                    // database yields 1, 10, 2, Norte, and the final list is 1, 2, 10, Norte.
                    // OrderBy is stable, so "07" and "7", which parse to the same value, keep
                    // their text order.
                    List<string> Final = Numeros.Concat(SinNumeros).ToList();

                    // Each street becomes one option whose Value is the exact street text. Step 1
                    // compares the returned Body.Text against T_Representantes using that text.
                    foreach (string data in Final)
                    {
                        Options.Add(new Classes.Return.Entry._List._Options() { Value = data});
                    }

                    // The reply pairs the prompt placed in Answers with this option list in
                    // Question.
                    Response_Api.Question = new Classes.Return.Entry()
                    {
                        List = new Classes.Return.Entry._List()
                        {
                            Options = Options
                        }
                    };

                    Answers.Add(
                        new Classes.Return.Message()
                        {
                            Text = new Classes.Return.Message._Text()
                            {
                                Text = "Porfavor seleccione la calle"
                            }
                        }
                    );

                    Response_Api.Answers = Answers;

                    // Status 1 sends the next post, the chosen street, to the branch that checks
                    // and stores it.
                    Response_Api.Parameters = new Classes.Return.Options()
                    {
                        Status = 1
                    };

                   
                    return Ok(Response_Api);
                }


                // Step 1: Body.Text is the chosen street.
                if(Body.Status == 1)
                {
                    // The ownership check runs before anything is stored, so a street not assigned
                    // to this user never reaches T_Variables.
                    ActionResult Rechazo = await CalleNoAsignada(Body);
                    if (Rechazo != null)
                    {
                        return Rechazo;
                    }

                    // One variable row per chat, user, flow and name acts as the flow's memory. It
                    // is found or created, then overwritten, so repeating the step replaces the
                    // earlier choice rather than adding a second row.
                    T_Variables Variable = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Name == "Calle" && u.Flow == "Caseta_Consultar_Calle" && u.User == Body.Username);

                    if(Variable == null)
                    {
                        db.T_Variables.Add(new T_Variables()
                        {
                            Flow = "Caseta_Consultar_Calle",
                            User = Body.Username,
                            Name = "Calle",
                            Text = Body.Text,
                            Chat = Body.Chatusername,
                        });
                    }
                    else
                    {
                        Variable.Text = Body.Text;
                    }

                    // Saved now so that step 2, which arrives as a separate request, can read the
                    // street back.
                    await db.SaveChangesAsync();

                    // Houses come from T_Domicilios for the chosen street only. If none exist, the
                    // step still moves on to status 2, with an empty option list.
                    List<string> NumerosCasas = await db.T_Domicilios
                        .Where(u => u.Calle == Body.Text)
                        .Select(u => u.Casa)
                        .Distinct()
                        .OrderBy(u => u)
                        .ToListAsync();


                    // Houses use the same numeric-first ordering as the street list: "12", "3",
                    // "3A" become 3, 12, 3A.
                    List<string> Numeros = NumerosCasas
                        .Where(item => int.TryParse(item, out _))
                        .OrderBy(item => int.Parse(item))
                        .ToList();

                    List<string> SinNumeros = NumerosCasas
                        .Where(item => !int.TryParse(item, out _))
                        .ToList();

                    List<string> Final = Numeros.Concat(SinNumeros).ToList();

                    foreach (string data in Final)
                    {
                        Options.Add(new Classes.Return.Entry._List._Options() { Value = data });
                    }

                    Response_Api.Question = new Classes.Return.Entry()
                    {
                        List = new Classes.Return.Entry._List()
                        {
                            Options = Options
                        }
                    };

                    Answers.Add(
                        new Classes.Return.Message()
                        {
                            Text = new Classes.Return.Message._Text()
                            {
                                Text = "Porfavor seleccione la casa"
                            }
                        }
                    );

                    Response_Api.Answers = Answers;

                    // Status 2 sends the next post, the chosen house, to the report branch.
                    Response_Api.Parameters = new Classes.Return.Options()
                    {
                        Status = 2
                    };

                    return Ok(Response_Api);
                }

                // Step 2: Body.Text is the chosen house, and the street is read back from the
                // variable saved at step 1.
                if(Body.Status == 2)
                {
                    T_Variables VariableCalle = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Name == "Calle" && u.Flow == "Caseta_Consultar_Calle" && u.User == Body.Username);
                    // The house is matched on both street and house text, since house numbers
                    // repeat across streets. When no row matches, Domicilio is null and the
                    // queries below throw. The catch block then turns that into an error reply
                    // with status -1.
                    T_Domicilios Domicilio = await db.T_Domicilios.FirstOrDefaultAsync(U => U.Calle == VariableCalle.Text && U.Casa == Body.Text);

                    // All residents and vehicles of the house are loaded. Either list may be
                    // empty, and then its report section shows a heading with no lines.
                    var Residentes = await db.T_Domicilios_Residentes.Where(u => u.Domicilio_ID == Domicilio.ID).ToListAsync();
                    var Vehiculos = await db.T_Domicilios_Vehiculos.Where(u => u.Domicilio_ID == Domicilio.ID).ToListAsync();


                    // Unlike step 1, this variable keeps the house as the T_Domicilios ID in
                    // Number rather than as text. No later step of this action reads it back.
                    T_Variables Variable = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Name == "Casa" && u.Flow == "Caseta_Consultar_Calle" && u.User == Body.Username);

                    if (Variable == null)
                    {
                        db.T_Variables.Add(new T_Variables()
                        {
                            Flow = "Caseta_Consultar_Calle",
                            User = Body.Username,
                            Name = "Casa",
                            Number = Domicilio.ID,
                            Chat = Body.Chatusername,
                        });
                    }
                    else
                    {
                        Variable.Number = Domicilio.ID;
                    }

                    // Commits the Casa variable before the report is built.
                    db.SaveChanges();

                    // Report pieces are plain strings joined with <br> tags. Every value taken
                    // from the database passes through WebUtility.HtmlEncode, which keeps
                    // characters such as < and & as text rather than markup.
                    string ResidentesTexto = "";
                    foreach(T_Domicilios_Residentes Residente in Residentes)
                    {
                        // Each resident becomes "Name(phone)", with the phone wrapped in a tel:
                        // link. The same encoded phone text serves as both the link target and the
                        // shown text.
                        ResidentesTexto = ResidentesTexto + $"{WebUtility.HtmlEncode(Residente.Nombre)}(<a href=\"tel:{WebUtility.HtmlEncode(Residente.Celular)}\">{WebUtility.HtmlEncode(Residente.Celular)}</a>)<br>";
                    }

                    string VehiculosTexto = "";
                    foreach(T_Domicilios_Vehiculos Vehiculo in Vehiculos)
                    {
                        string Tipo = "";
                        // Only the exact texts "Motocicleta" and "Automovil" get an icon; these
                        // are the two values offered by CrearVehiculos at step 5. Any other type
                        // leaves Tipo empty, and the line then starts with a space.
                        if(Vehiculo.Tipo == "Motocicleta")
                        {
                            Tipo = "🛵";
                        }

                        if (Vehiculo.Tipo =="Automovil")
                        {
                            Tipo = "🚗";
                        }
                        // Example: a vehicle with plates ABC123, model Fusion, colour Rojo and
                        // type Automovil gives the car icon followed by " ABC123(Fusion Rojo)" and
                        // a <br>.
                        VehiculosTexto = VehiculosTexto + $"{Tipo} {WebUtility.HtmlEncode(Vehiculo.Placas)}({WebUtility.HtmlEncode(Vehiculo.Modelo)} {WebUtility.HtmlEncode(Vehiculo.Color)})<br>";
                    }

                    // A single-use pass is listed only when its Casa_ID is this house, its Uso is
                    // 0, and the server's local time lies between its start and end dates, both
                    // ends inclusive. Each matching pass adds one line.
                    List<T_Permisos> Permisos = db.T_Permisos.Where(u => u.Fecha_Inicio <= DateTime.Now && u.Fecha_Final >= DateTime.Now && u.Uso == 0 && u.Casa_ID == Domicilio.ID).ToList();
                    string PermisosTexto = "";
                    foreach(T_Permisos Permiso in Permisos)
                    {
                        // The visit type is fetched with one query per pass, and its Nombre leads
                        // the line.
                        var TipoVisita = db.T_Tipos_Visitas.Where(u => u.ID == Permiso.Tipo_ID).FirstOrDefault();
                        string Comentario = "";
                        // A comment is added in parentheses only when it is non-empty, giving
                        // lines like "Type, Name (comment)"; otherwise the line is just "Type,
                        // Name".
                        if (Permiso.Comentarios.Length > 0)
                        {
                            Comentario = $" ({WebUtility.HtmlEncode(Permiso.Comentarios)})";
                        }
                        PermisosTexto = PermisosTexto + $"{WebUtility.HtmlEncode(TipoVisita.Nombre)}, {WebUtility.HtmlEncode(Permiso.Nombre)}{Comentario}<br>";
                    }

                    // Time-limited passes use the same date window and house filter but have no
                    // Uso condition, so they stay listed for their whole window.
                    List<T_Permisos_Temporales> PermisosTemporales = db.T_Permisos_Temporales.Where(u => u.Fecha_Inicio <= DateTime.Now && u.Fecha_Final >= DateTime.Now && u.Casa_ID == Domicilio.ID).ToList();
                    string PermisosTemporalesTexto = "";
                    foreach (T_Permisos_Temporales Permiso in PermisosTemporales)
                    {
                        // Same per-pass type lookup and line format as the single-use list above.
                        var TipoVisita = db.T_Tipos_Visitas.Where(u => u.ID == Permiso.Tipo_ID).FirstOrDefault();
                        string Comentario = "";
                        if (Permiso.Comentarios.Length > 0)
                        {
                            Comentario = $" ({WebUtility.HtmlEncode(Permiso.Comentarios)})";
                        }
                        PermisosTemporalesTexto = PermisosTemporalesTexto + $"{WebUtility.HtmlEncode(TipoVisita.Nombre)}, {WebUtility.HtmlEncode(Permiso.Nombre)}{Comentario}<br>";
                    }

                    string Mantenimiento = "";
                    // A Morosidad of 0 is shown as up to date. Any other value, negatives
                    // included, shows the overdue mark.
                    if(Domicilio.Morosidad == 0)
                    {
                        Mantenimiento = $"✅ Al corriente ✅";
                    }
                    else
                    {
                        Mantenimiento = $"❌ Moroso ❌";
                    }

                    // A pass section gets its heading and trailing spacing only when it has lines,
                    // so a house with no active passes shows neither section. The residents and
                    // vehicles headings are always printed.
                    if(PermisosTexto.Length > 0)
                    {
                        PermisosTexto = $"🎟 Permisos unicos<br>" + PermisosTexto + "<br><br>";
                    }

                    if (PermisosTemporalesTexto.Length > 0)
                    {
                        PermisosTemporalesTexto = $"🎫 Permisos temporales<br>" + PermisosTemporalesTexto + "<br><br>";
                    }


                    // The report runs in this order: location, residents, vehicles, any pass
                    // sections, maintenance state, and finally the question about another lookup,
                    // which step 3 answers.
                    string Texto = $"🏠 Informacion del domicilio<br><br>📍 Ubicacion<br>🛣 Calle: {WebUtility.HtmlEncode(Domicilio.Calle)}<br>🏡 Casa: {WebUtility.HtmlEncode(Domicilio.Casa)}<br><br>🛌 Residentes<br>{ResidentesTexto}<br>🚙 Vehiculos<br>{VehiculosTexto}<br>{PermisosTexto}{PermisosTemporalesTexto}🧰 Mantenimiento: {Mantenimiento}<br><br>Te gustaria consultar otro domicilio?";

                    Answers.Add(
                        new Classes.Return.Message()
                        {
                            Text = new Classes.Return.Message._Text()
                            {
                                Text = Texto
                            }
                        }
                    );

                    // A fixed Si/No choice. Step 3 tests for the exact text "Si" and treats any
                    // other answer as No.
                    Response_Api.Question = new Classes.Return.Entry()
                    {
                        List = new Classes.Return.Entry._List()
                        {
                            Options = new List<Classes.Return.Entry._List._Options>()
                            {
                                new Classes.Return.Entry._List._Options()
                                {
                                    Value = "Si"
                                },
                                new Classes.Return.Entry._List._Options()
                                {
                                    Value = "No"
                                }
                            }
                        }
                    };

                    // Status 3 sends the answer to the restart-or-finish branch.
                    Response_Api.Parameters = new Classes.Return.Options()
                    {
                        Status = 3
                    };

                    Response_Api.Answers = Answers;
                    return Ok(Response_Api);
                }

                // Step 3: restart the lookup or finish.
                if(Body.Status == 3)
                {

                    if(Body.Text == "Si")
                    {

                        // The street listing of step 0 is repeated, so a new lookup starts
                        // straight at step 1 without the client posting status 0 again.
                        List<string> NumerosCalles = await db.T_Representantes
                       .Where(u => u.Usuario == Body.Username)
                       .Select(u => u.Calle)
                       .Distinct()
                       .OrderBy(u => u)
                       .ToListAsync();

                        // The assignments are read fresh, so an empty result here ends the flow
                        // just as at step 0.
                        if (NumerosCalles.Count == 0)
                        {
                            Answers.Add(
                                new Classes.Return.Message()
                                {
                                    Text = new Classes.Return.Message._Text()
                                    {
                                        Text = "No cuentas con ninguna calle asignada, porfavor contacta a tu administrador"
                                    }
                                }
                            );

                            Response_Api.Parameters = new Classes.Return.Options()
                            {
                                Status = -1
                            };

                            Response_Api.Answers = Answers;
                            return Ok(Response_Api);
                        }

                        // Streets are put in numeric-first order, exactly as at step 0.
                        List<string> Numeros = NumerosCalles
                            .Where(item => int.TryParse(item, out _))
                            .OrderBy(item => int.Parse(item))
                            .ToList();

                        List<string> SinNumeros = NumerosCalles
                            .Where(item => !int.TryParse(item, out _))
                            .ToList();

                        List<string> Final = Numeros.Concat(SinNumeros).ToList();

                        foreach (string data in Final)
                        {
                            Options.Add(new Classes.Return.Entry._List._Options() { Value = data });
                        }


                        Response_Api.Question = new Classes.Return.Entry()
                        {
                            List = new Classes.Return.Entry._List()
                            {
                                Options = Options
                            }
                        };

                        Answers.Add(
                            new Classes.Return.Message()
                            {
                                Text = new Classes.Return.Message._Text()
                                {
                                    Text = "Porfavor seleccione la calle"
                                }
                            }
                        );

                        Response_Api.Answers = Answers;

                        // Status 1 sends the next answer back into the street check, which closes
                        // the loop of repeated lookups.
                        Response_Api.Parameters = new Classes.Return.Options()
                        {
                            Status = 1
                        };

                        return Ok(Response_Api);

                    }

                    // Any answer other than "Si" ends the lookup.
                    Answers.Add(
                        new Classes.Return.Message()
                        {
                            Text = new Classes.Return.Message._Text()
                            {
                                Text = "Flujo terminado"
                            }
                        }
                    );

                    Response_Api.Parameters = new Classes.Return.Options()
                    {
                        Status = -1
                    };


                    Response_Api.Answers = Answers;
                    return Ok(Response_Api);
                }

                // Reached only for a Status outside 0 to 3. The reply ends the flow and also sets
                // an empty Question.
                Answers.Add(
                    new Classes.Return.Message()
                    {
                        Text = new Classes.Return.Message._Text()
                        {
                            Text = "Flujo terminado"
                        }
                    }
                );

               
                Response_Api.Question = new Classes.Return.Entry();
                Response_Api.Parameters = new Classes.Return.Options()
                {
                    Status = -1
                };

                Response_Api.Answers = Answers;

                return Ok(Response_Api);
            }
            catch(Exception e)
            {
                // The exception's message is shown to the user, followed by a separate end notice.
                // The HTTP status stays 200, so the failure is reported only inside the body.
                Answers.Add(
                    new Classes.Return.Message()
                    {
                        Text = new Classes.Return.Message._Text()
                        {
                            Text = "Ocurrio un error general en flows " + e.Message
                        }
                    }
                );

                Answers.Add(
                    new Classes.Return.Message()
                    {
                        Text = new Classes.Return.Message._Text()
                        {
                            Text = "Flujo terminado"
                        }
                    }
                );

                Response_Api.Question = new Classes.Return.Entry();
                Response_Api.Parameters = new Classes.Return.Options()
                {
                    Status = -1
                };

                Response_Api.Answers = Answers;

                return Ok(Response_Api);
            }
        }



        [HttpPost("[action]")]
        public async Task<ActionResult> CrearResidente([FromBody] Classes.Message Body)
        {
            // Step dispatcher for registering a resident: 0 lists streets with a privacy notice, 1
            // checks and stores the street, and 2 stores the house. Steps 3 to 5 collect name,
            // phone and e-mail, each with a duplicate check. Step 6 stores the owner-or-tenant
            // choice and shows a summary, 7 inserts on "Si", and 8 offers another registration.
            Classes.Return Response_Api = new Classes.Return();
            List<Classes.Return.Message> Answers = new List<Classes.Return.Message>();
            List<Classes.Return.Entry._List._Options> Options = new List<Classes.Return.Entry._List._Options>();

            try
            {
                // Step 0 lists the streets as the lookup flow does, and adds the privacy notice
                // before the prompt.
                if(Body.Status == 0)
                {
                    List<string> NumerosCalles = await db.T_Representantes
                       .Where(u => u.Usuario == Body.Username)
                       .Select(u => u.Calle)
                       .Distinct()
                       .OrderBy(u => u)
                       .ToListAsync();

                    // When no street is assigned, the flow ends here, before the notice file is
                    // read.
                    if (NumerosCalles.Count == 0)
                    {
                        Answers.Add(
                            new Classes.Return.Message()
                            {
                                Text = new Classes.Return.Message._Text()
                                {
                                    Text = "No cuentas con ninguna calle asignada, porfavor contacta a tu administrador"
                                }
                            }
                        );

                        Response_Api.Parameters = new Classes.Return.Options()
                        {
                            Status = -1
                        };

                        Response_Api.Answers = Answers;
                        return Ok(Response_Api);
                    }

                    // Numbers sort ascending by value, then the other names follow. For streets
                    // "B", "2", "11" the options are 2, 11, B.
                    List<string> Numeros = NumerosCalles
                        .Where(item => int.TryParse(item, out _))
                        .OrderBy(item => int.Parse(item))
                        .ToList();

                    List<string> SinNumeros = NumerosCalles
                        .Where(item => !int.TryParse(item, out _))
                        .ToList();

                    List<string> Final = Numeros.Concat(SinNumeros).ToList();

                    foreach (string data in Final)
                    {
                        Options.Add(new Classes.Return.Entry._List._Options() { Value = data });
                    }


                    Response_Api.Question = new Classes.Return.Entry()
                    {
                        List = new Classes.Return.Entry._List()
                        {
                            Options = Options
                        }
                    };

                    // The consent text is sent before the street prompt, so the user sees it
                    // before giving any personal data.
                    Answers.Add(
                        new Classes.Return.Message()
                        {
                            Text = new Classes.Return.Message._Text()
                            {
                                Text = "Al continuar con el llenado de la información en la encuesta actual, usted autoriza el uso de sus datos personales y los de su vehículo exclusivamente para fines internos del condominio, incluyendo gestión de acceso, seguridad y comunicaciones internas, consulte el aviso de privacidad adjunto"
                            }
                        }
                    );

                    // The PDF is read from the relative path Files/Aviso de privacidad.pdf, which
                    // is resolved against the process's current directory. If the file cannot be
                    // read, ReadAllBytesAsync throws and the catch block ends the flow.
                    Answers.Add(new Classes.Return.Message()
                    {
                        Pdf = new Classes.Return.Message._Pdf()
                        {
                            FileName = "Aviso de privacidad.pdf",
                            Content = await System.IO.File.ReadAllBytesAsync("Files/Aviso de privacidad.pdf")
                        }
                    });

                    // The same notice text and PDF are attached again in Helper as toolkit items,
                    // and the file is read a second time for this copy.
                    Response_Api.Helper = new Classes.Return.Tools()
                    {
                        Toolkits = new List<Classes.Return.Tools.Toolkit>()
                        {
                            new Classes.Return.Tools.Toolkit()
                            {
                                Text = new Classes.Return.Tools.Toolkit._Text()
                                {
                                    Text = "Al continuar con el llenado de la información en la encuesta actual, usted autoriza el uso de sus datos personales y los de su vehículo exclusivamente para fines internos del condominio, incluyendo gestión de acceso, seguridad y comunicaciones internas, consulte el aviso de privacidad adjunto"
                                }
                            },
                            new Classes.Return.Tools.Toolkit()
                            {
                                Pdf = new Classes.Return.Tools.Toolkit._Pdf()
                                {
                                    FileName = "Aviso de privacidad.pdf",
                                    Content = await System.IO.File.ReadAllBytesAsync("Files/Aviso de privacidad.pdf")
                                }
                            }
                        }
                    };

                    Answers.Add(
                        new Classes.Return.Message()
                        {
                            Text = new Classes.Return.Message._Text()
                            {
                                Text = "Selecciona tu calle"
                            }
                        }
                    );

                    Response_Api.Answers = Answers;

                    // Status 1 sends the chosen street to the ownership check.
                    Response_Api.Parameters = new Classes.Return.Options()
                    {
                        Status = 1
                    };

                    return Ok(Response_Api);
                }


                // Step 1: unassigned streets are rejected, then the street is stored.
                if(Body.Status == 1)
                {
                    ActionResult Rechazo = await CalleNoAsignada(Body);
                    if (Rechazo != null)
                    {
                        return Rechazo;
                    }

                    // Variables here use the flow name Residente_Crear, so a lookup running in the
                    // same chat keeps its own Calle variable and does not overwrite this one.
                    T_Variables Variable = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Flow == "Residente_Crear" && u.Name == "Calle" && u.User == Body.Username);

                    if(Variable == null)
                    {
                        Variable = new T_Variables()
                        {
                            Chat = Body.Chatusername,
                            Flow = "Residente_Crear",
                            Name = "Calle",
                            User = Body.Username,
                            Text = Body.Text
                        };

                        db.T_Variables.Add(Variable);
                    }
                    else
                    {
                        Variable.Text = Body.Text;
                    }

                    await db.SaveChangesAsync();

                    // Houses are listed for the street just chosen, in numeric-first order.
                    // Body.Text is used directly because it has passed the ownership check.
                    List<string> NumerosCasas = await db.T_Domicilios
                        .Where(u => u.Calle == Body.Text)
                        .Select(u => u.Casa)
                        .Distinct()
                        .OrderBy(u => u)
                        .ToListAsync();


                    List<string> Numeros = NumerosCasas
                        .Where(item => int.TryParse(item, out _))
                        .OrderBy(item => int.Parse(item))
                        .ToList();

                    List<string> SinNumeros = NumerosCasas
                        .Where(item => !int.TryParse(item, out _))
                        .ToList();

                    List<string> Final = Numeros.Concat(SinNumeros).ToList();

                    foreach (string data in Final)
                    {
                        Options.Add(new Classes.Return.Entry._List._Options() { Value = data });
                    }

                    Response_Api.Question = new Classes.Return.Entry()
                    {
                        List = new Classes.Return.Entry._List()
                        {
                            Options = Options
                        }
                    };

                    Answers.Add(
                        new Classes.Return.Message()
                        {
                            Text = new Classes.Return.Message._Text()
                            {
                                Text = "Selecciona tu domicilio"
                            }
                        }
                    );

                    Response_Api.Answers = Answers;

                    // Status 2 sends the chosen house to the branch that stores it.
                    Response_Api.Parameters = new Classes.Return.Options()
                    {
                        Status = 2
                    };

                    return Ok(Response_Api);
                }

                // Step 2: the house text is stored as given. From step 3 on it must match a
                // T_Domicilios row together with the street, or the lookups there throw.
                if(Body.Status == 2)
                {
                    T_Variables Variable = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Flow == "Residente_Crear" && u.Name == "Casa" && u.User == Body.Username);

                    if (Variable == null)
                    {
                        Variable = new T_Variables()
                        {
                            Chat = Body.Chatusername,
                            Flow = "Residente_Crear",
                            Name = "Casa",
                            User = Body.Username,
                            Text = Body.Text
                        };

                        db.T_Variables.Add(Variable);
                    }
                    else
                    {
                        Variable.Text = Body.Text;
                    }

                    await db.SaveChangesAsync();

                    // Free-text input is requested next; the placeholder only shows an example
                    // name.
                    Response_Api.Question = new Classes.Return.Entry()
                    {
                        Input = new Classes.Return.Entry._Input()
                        {
                            Text = new Classes.Return.Entry._Input._Text()
                            {
                                Placeholder = "Ejemplo Rodrigo Lopez Savedra"
                            }
                        }
                    };

                    Answers.Add(
                        new Classes.Return.Message()
                        {
                            Text = new Classes.Return.Message._Text()
                            {
                                Text = "Comparteme porfavor el nombre completo del residente"
                            }
                        }
                    );



                    Response_Api.Answers = Answers;

                    // Status 3 sends the typed name to the duplicate check.
                    Response_Api.Parameters = new Classes.Return.Options()
                    {
                        Status = 3
                    };

                    return Ok(Response_Api);
                }


                // Step 3: Body.Text is the resident's full name.
                if(Body.Status == 3)
                {
                    // Street and house are read back from steps 1 and 2 and resolved to the
                    // T_Domicilios row, whose ID the duplicate check needs.
                    T_Variables Calle = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Flow == "Residente_Crear" && u.Name == "Calle" && u.User == Body.Username);
                    T_Variables Casa = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Flow == "Residente_Crear" && u.Name == "Casa" && u.User == Body.Username);
                    T_Domicilios Domicilio = await db.T_Domicilios.FirstOrDefaultAsync(U => U.Calle == Calle.Text && U.Casa == Casa.Text);
                    // A name counts as taken only within the same house; the identical name at
                    // another house is allowed.
                    T_Domicilios_Residentes NombreResidente = await db.T_Domicilios_Residentes.FirstOrDefaultAsync(u => u.Nombre == Body.Text && u.Domicilio_ID == Domicilio.ID);

                    // On a duplicate nothing is stored and the status stays 3, so the next post is
                    // treated as a new attempt at the name.
                    if(NombreResidente != null)
                    {
                        Answers.Add(new() { Text = new() { Text = "Ya se encuentra el nombre registrado para el domicilio, intente de nuevo porfavor" } });

                        Response_Api.Question = new Classes.Return.Entry()
                        {
                            Input = new Classes.Return.Entry._Input()
                            {
                                Text = new Classes.Return.Entry._Input._Text()
                                {
                                    Placeholder = "Ejemplo Luis García Martínez de la Rosa"
                                }
                            }
                        };

                        Response_Api.Answers = Answers;
                        Response_Api.Parameters = new Classes.Return.Options()
                        {
                            Status = 3
                        };

                        return Ok(Response_Api);
                    }


                    // An accepted name is upserted like the other variables, replacing any name
                    // left in this chat from an earlier run.
                    T_Variables Nombre = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Name == "Nombre" && u.Flow == "Residente_Crear" && u.User == Body.Username);

                    if (Nombre == null)
                    {

                        Nombre = new T_Variables()
                        {
                            Chat = Body.Chatusername,
                            Flow = "Residente_Crear",
                            User = Body.Username,
                            Name = "Nombre",
                            Text = Body.Text,

                        };

                        db.T_Variables.Add(Nombre);
                    }
                    else
                    {
                        Nombre.Text = Body.Text;
                    }

                    await db.SaveChangesAsync();

                    Answers.Add(new() { Text = new() { Text = "¿Cual es el celular del residente?" } });



                    Response_Api.Question = new Classes.Return.Entry()
                    {
                        Input = new Classes.Return.Entry._Input()
                        {
                            Text = new Classes.Return.Entry._Input._Text()
                            {
                                Placeholder = "Ejemplo 33XXXXXXXX"
                            }
                        }
                    };

                    Response_Api.Answers = Answers;

                    // Status 4 sends the phone answer to its duplicate check.
                    Response_Api.Parameters = new Classes.Return.Options()
                    {
                        Status = 4
                    };

                    return Ok(Response_Api);
                }

                // Step 4: Body.Text is the phone number.
                if(Body.Status == 4)
                {
                    T_Variables Calle = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Flow == "Residente_Crear" && u.Name == "Calle" && u.User == Body.Username);
                    T_Variables Casa = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Flow == "Residente_Crear" && u.Name == "Casa" && u.User == Body.Username);
                    T_Domicilios Domicilio = await db.T_Domicilios.FirstOrDefaultAsync(U => U.Calle == Calle.Text && U.Casa == Casa.Text);
                    // Phone duplicates are checked per house, and the reply names the resident who
                    // already holds that number.
                    T_Domicilios_Residentes CelularResidente = await db.T_Domicilios_Residentes.FirstOrDefaultAsync(u => u.Celular == Body.Text && u.Domicilio_ID == Domicilio.ID);

                    if(CelularResidente != null)
                    {
                        // The existing resident's name is encoded, like every stored value placed
                        // into answer text.
                        Answers.Add(new() { Text = new() { Text = "Ya se encuentra el celular registrado para el residente " + WebUtility.HtmlEncode(CelularResidente.Nombre) + ", intente de nuevo porfavor" } });

                        Response_Api.Question = new Classes.Return.Entry()
                        {
                            Input = new Classes.Return.Entry._Input()
                            {
                                Text = new Classes.Return.Entry._Input._Text()
                                {
                                    Placeholder = "Ejemplo 33XXXXXXXX"
                                }
                            }
                        };

                        Response_Api.Answers = Answers;
                        Response_Api.Parameters = new Classes.Return.Options()
                        {
                            Status = 4
                        };
                        return Ok(Response_Api);
                    }

                    // An accepted phone is stored as text exactly as typed.
                    T_Variables Celular = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Name == "Celular" && u.Flow == "Residente_Crear" && u.User == Body.Username);

                    if (Celular == null)
                    {
                        Celular = new T_Variables()
                        {
                            Chat = Body.Chatusername,
                            Flow = "Residente_Crear",
                            User = Body.Username,
                            Name = "Celular",
                            Text = Body.Text,

                        };

                        db.T_Variables.Add(Celular);
                    }
                    else
                    {
                        Celular.Text = Body.Text;
                    }

                    await db.SaveChangesAsync();

                    Answers.Add(new() { Text = new() { Text = "¿Cual es el correo?" } });



                    Response_Api.Question = new Classes.Return.Entry()
                    {
                        Input = new Classes.Return.Entry._Input()
                        {
                            Text = new Classes.Return.Entry._Input._Text()
                            {
                                Placeholder = "Ejemplo correo@gmail.com"
                            }
                        }
                    };

                    Response_Api.Answers = Answers;

                    // Status 5 sends the e-mail answer to its duplicate check.
                    Response_Api.Parameters = new Classes.Return.Options()
                    {
                        Status = 5
                    };

                    return Ok(Response_Api);
                }

                // Step 5: Body.Text is the e-mail, checked for duplicates within the house in the
                // same way as the phone.
                if(Body.Status == 5)
                {
                    T_Variables Calle = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Flow == "Residente_Crear" && u.Name == "Calle" && u.User == Body.Username);
                    T_Variables Casa = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Flow == "Residente_Crear" && u.Name == "Casa" && u.User == Body.Username);
                    T_Domicilios Domicilio = await db.T_Domicilios.FirstOrDefaultAsync(U => U.Calle == Calle.Text && U.Casa == Casa.Text);
                    T_Domicilios_Residentes CorreoResidente = await db.T_Domicilios_Residentes.FirstOrDefaultAsync(u => u.Correo == Body.Text && u.Domicilio_ID == Domicilio.ID);


                    if(CorreoResidente != null)
                    {
                        Answers.Add(new() { Text = new() { Text = "Ya se encuentra el correo registrado para el residente " + WebUtility.HtmlEncode(CorreoResidente.Nombre) + ", intente de nuevo porfavor" } });

                        Response_Api.Question = new Classes.Return.Entry()
                        {
                            Input = new Classes.Return.Entry._Input()
                            {
                                Text = new Classes.Return.Entry._Input._Text()
                                {
                                    Placeholder = "Ejemplo correo@gmail.com"
                                }
                            }
                        };

                        Response_Api.Answers = Answers;
                        Response_Api.Parameters = new Classes.Return.Options()
                        {
                            Status = 5
                        };
                        return Ok(Response_Api);
                    }

                    T_Variables Correo = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Name == "Correo" && u.Flow == "Residente_Crear" && u.User == Body.Username);

                    if (Correo == null)
                    {
                        Correo = new T_Variables()
                        {
                            Chat = Body.Chatusername,
                            Flow = "Residente_Crear",
                            User = Body.Username,
                            Name = "Correo",
                            Text = Body.Text,

                        };

                        db.T_Variables.Add(Correo);
                    }
                    else
                    {
                        Correo.Text = Body.Text;
                    }

                    await db.SaveChangesAsync();

                    // The two fixed options offer Propietario or Inquilino, and the answer arrives
                    // at step 6, where it is stored as Tipo.
                    Answers.Add(new() { Text = new() { Text = "¿Es propietario o inquilino?" } });

                    Options.Add(new Classes.Return.Entry._List._Options() { Value = "Propietario" });
                    Options.Add(new Classes.Return.Entry._List._Options() { Value = "Inquilino" });

                    Response_Api.Question = new Classes.Return.Entry()
                    {
                        List = new Classes.Return.Entry._List()
                        {
                            Options = Options
                        }
                    };

                    Response_Api.Answers = Answers;

                    Response_Api.Parameters = new Classes.Return.Options()
                    {
                        Status = 6
                    };

                    return Ok(Response_Api);
                }

                // Step 6 stores Tipo before reading the other variables, so the summary already
                // shows this answer.
                if(Body.Status == 6)
                {
                    T_Variables Tipo = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Name == "Tipo" && u.Flow == "Residente_Crear" && u.User == Body.Username);

                    if (Tipo == null)
                    {
                        Tipo = new T_Variables()
                        {
                            Chat = Body.Chatusername,
                            Flow = "Residente_Crear",
                            User = Body.Username,
                            Name = "Tipo",
                            Text = Body.Text,

                        };

                        db.T_Variables.Add(Tipo);
                    }
                    else
                    {
                        Tipo.Text = Body.Text;
                    }

                    await db.SaveChangesAsync();

                    // All collected values are read back for the summary. If any step's variable
                    // is missing, dereferencing it throws, and the catch block ends the flow.
                    T_Variables Calle = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Flow == "Residente_Crear" && u.Name == "Calle" && u.User == Body.Username);
                    T_Variables Casa = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Flow == "Residente_Crear" && u.Name == "Casa" && u.User == Body.Username);

                    T_Domicilios Domicilio = await db.T_Domicilios.FirstOrDefaultAsync(U => U.Calle == Calle.Text && U.Casa == Casa.Text);

                    T_Variables Nombre = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Name == "Nombre" && u.Flow == "Residente_Crear" && u.User == Body.Username);
                    T_Variables Celular = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Name == "Celular" && u.Flow == "Residente_Crear" && u.User == Body.Username);
                    T_Variables Correo = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Name == "Correo" && u.Flow == "Residente_Crear" && u.User == Body.Username);

                    // The summary reuses the Tipo text in its closing question, for example "¿Esta
                    // seguro de registrar el nuevo Inquilino?".
                    Answers.Add(new() { Text = new() { Text = $"El registro del nuevo residente sera el siguiente<br><br>🛣️Calle: {WebUtility.HtmlEncode(Domicilio.Calle)}<br>🏠Casa: {WebUtility.HtmlEncode(Domicilio.Casa)}<br>🏷️Nombre: {WebUtility.HtmlEncode(Nombre.Text)}<br>📱Celular: {WebUtility.HtmlEncode(Celular.Text)}<br>📧Correo: {WebUtility.HtmlEncode(Correo.Text)}<br>📜Tipo: {WebUtility.HtmlEncode(Tipo.Text)}<br><br>¿Esta seguro de registrar el nuevo {WebUtility.HtmlEncode(Tipo.Text)}?" } });



                    Options.Add(new Classes.Return.Entry._List._Options() { Value = "Si" });
                    Options.Add(new Classes.Return.Entry._List._Options() { Value = "No" });

                    Response_Api.Question = new Classes.Return.Entry()
                    {
                        List = new Classes.Return.Entry._List()
                        {
                            Options = Options
                        }
                    };

                    Response_Api.Answers = Answers;

                    // Status 7 sends the confirmation answer to the insert branch.
                    Response_Api.Parameters = new Classes.Return.Options()
                    {
                        Status = 7
                    };

                    return Ok(Response_Api);
                }

                // Step 7: only the exact text "Si" inserts. Any other answer skips the insert but
                // still offers another registration.
                if(Body.Status == 7)
                {
                    if(Body.Text == "Si")
                    {
                        // Values are read again from T_Variables, so the inserted row reflects
                        // what is stored at the moment of confirmation.
                        T_Variables Calle = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Flow == "Residente_Crear" && u.Name == "Calle" && u.User == Body.Username);
                        T_Variables Casa = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Flow == "Residente_Crear" && u.Name == "Casa" && u.User == Body.Username);

                        T_Domicilios Domicilio = await db.T_Domicilios.FirstOrDefaultAsync(U => U.Calle == Calle.Text && U.Casa == Casa.Text);

                        T_Variables Nombre = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Name == "Nombre" && u.Flow == "Residente_Crear" && u.User == Body.Username);
                        T_Variables Celular = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Name == "Celular" && u.Flow == "Residente_Crear" && u.User == Body.Username);
                        T_Variables Tipo = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Name == "Tipo" && u.Flow == "Residente_Crear" && u.User == Body.Username);
                        T_Variables Correo = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Name == "Correo" && u.Flow == "Residente_Crear" && u.User == Body.Username);

                        // The new resident is linked to the house by Domicilio_ID. The variables
                        // stay in place, and the next run overwrites them step by step.
                        T_Domicilios_Residentes NewResidente = new T_Domicilios_Residentes()
                        {
                            Celular = Celular.Text,
                            Nombre = Nombre.Text,
                            Correo = Correo.Text,
                            Tipo = Tipo.Text,
                            Domicilio_ID = Domicilio.ID
                        };

                        db.T_Domicilios_Residentes.Add(NewResidente);
                        // A single SaveChangesAsync commits the insert. If it fails, the catch
                        // block shows the error and ends the flow.
                        await db.SaveChangesAsync();

                        Answers.Add(
                            new Classes.Return.Message()
                            {
                                Text = new Classes.Return.Message._Text()
                                {
                                    Text = "✅El residente fue registrado con exito✅, le gustaria realizar el registro de otro residente?"
                                }
                            }
                        );

                        Options.Add(new Classes.Return.Entry._List._Options() { Value = "Si" });
                        Options.Add(new Classes.Return.Entry._List._Options() { Value = "No" });

                        Response_Api.Question = new Classes.Return.Entry()
                        {
                            List = new Classes.Return.Entry._List()
                            {
                                Options = Options
                            }
                        };

                        Response_Api.Answers = Answers;

                        // Both outcomes lead to status 8, where "Si" restarts at the street list.
                        Response_Api.Parameters = new Classes.Return.Options()
                        {
                            Status = 8
                        };

                        return Ok(Response_Api);
                    }

                    Answers.Add(
                            new Classes.Return.Message()
                            {
                                Text = new Classes.Return.Message._Text()
                                {
                                    Text = "❌No se hizo el registro❌, ¿Le gustaria registrar otro residente?"
                                }
                            }
                        );

                    Options.Add(new Classes.Return.Entry._List._Options() { Value = "Si" });
                    Options.Add(new Classes.Return.Entry._List._Options() { Value = "No" });

                    Response_Api.Question = new Classes.Return.Entry()
                    {
                        List = new Classes.Return.Entry._List()
                        {
                            Options = Options
                        }
                    };

                    Response_Api.Answers = Answers;

                    Response_Api.Parameters = new Classes.Return.Options()
                    {
                        Status = 8
                    };

                    return Ok(Response_Api);
                }

                // Step 8: "Si" restarts at step 1 with a fresh street list, and the privacy notice
                // is not sent again.
                if(Body.Status == 8)
                {
                    if(Body.Text == "Si")
                    {
                        List<string> NumerosCalles = await db.T_Representantes
                       .Where(u => u.Usuario == Body.Username)
                       .Select(u => u.Calle)
                       .Distinct()
                       .OrderBy(u => u)
                       .ToListAsync();


                        // Streets are put in numeric-first order, as at step 0.
                        List<string> Numeros = NumerosCalles
                            .Where(item => int.TryParse(item, out _))
                            .OrderBy(item => int.Parse(item))
                            .ToList();

                        List<string> SinNumeros = NumerosCalles
                            .Where(item => !int.TryParse(item, out _))
                            .ToList();

                        List<string> Final = Numeros.Concat(SinNumeros).ToList();

                        foreach (string data in Final)
                        {
                            Options.Add(new Classes.Return.Entry._List._Options() { Value = data });
                        }


                        Response_Api.Question = new Classes.Return.Entry()
                        {
                            List = new Classes.Return.Entry._List()
                            {
                                Options = Options
                            }
                        };

                        Answers.Add(
                            new Classes.Return.Message()
                            {
                                Text = new Classes.Return.Message._Text()
                                {
                                    Text = "Selecciona tu calle"
                                }
                            }
                        );

                        Response_Api.Answers = Answers;

                        // Status 1 routes the next answer through the street check again.
                        Response_Api.Parameters = new Classes.Return.Options()
                        {
                            Status = 1
                        };

                        return Ok(Response_Api);
                    }


                    // Any answer other than "Si" ends the registration.
                    Answers.Add(
                        new Classes.Return.Message()
                        {
                            Text = new Classes.Return.Message._Text()
                            {
                                Text = "Flujo terminado"
                            }
                        }
                    );

                    Response_Api.Parameters = new Classes.Return.Options()
                    {
                        Status = -1
                    };

                    Response_Api.Answers = Answers;
                    return Ok(Response_Api);
                }

                // Fallback for Status values outside 0 to 8; it ends the flow without a Question.
                Answers.Add(
                   new Classes.Return.Message()
                   {
                       Text = new Classes.Return.Message._Text()
                       {
                           Text = "Flujo terminado"
                       }
                   }
               );

                Response_Api.Parameters = new Classes.Return.Options()
                {
                    Status = -1
                };

                Response_Api.Answers = Answers;


                return Ok(Response_Api);
            }
            catch (Exception e)
            {
                // The exception's message is shown to the user, followed by the end notice, with
                // status -1 and HTTP 200.
                Answers.Add(
                    new Classes.Return.Message()
                    {
                        Text = new Classes.Return.Message._Text()
                        {
                            Text = "Ocurrio un error en el flujo "+ e.Message
                        }
                    }
                );

                Answers.Add(
                    new Classes.Return.Message()
                    {
                        Text = new Classes.Return.Message._Text()
                        {
                            Text = "Flujo terminado"
                        }
                    }
                );

                Response_Api.Parameters = new Classes.Return.Options()
                {
                    Status = -1
                };

                Response_Api.Answers = Answers;

                return Ok(Response_Api);
            }
        }





      





        [HttpPost("[action]")]
        public async Task<ActionResult> CrearVehiculos([FromBody] Classes.Message Body)
        {
            // Step dispatcher for registering a vehicle, built like the resident flow: 0 lists
            // streets with the privacy notice, 1 checks and stores the street, and 2 stores the
            // house. Steps 3 to 5 collect brand, colour and plates. Step 6 stores the
            // car-or-motorcycle choice and shows a summary, 7 inserts on "Si", and 8 offers
            // another registration.
            Classes.Return Response_Api = new Classes.Return();
            List<Classes.Return.Message> Answers = new List<Classes.Return.Message>();
            List<Classes.Return.Entry._List._Options> Options = new List<Classes.Return.Entry._List._Options>();

            try
            {
                // Step 0 needs no stored state; it lists the user's streets and sends the privacy
                // notice.
                if (Body.Status == 0)
                {
                    List<string> NumerosCalles = await db.T_Representantes
                       .Where(u => u.Usuario == Body.Username)
                       .Select(u => u.Calle)
                       .Distinct()
                       .OrderBy(u => u)
                       .ToListAsync();

                    // Without assigned streets the flow ends before the notice file is read.
                    if (NumerosCalles.Count == 0)
                    {
                        Answers.Add(
                            new Classes.Return.Message()
                            {
                                Text = new Classes.Return.Message._Text()
                                {
                                    Text = "No cuentas con ninguna calle asignada, porfavor contacta a tu administrador"
                                }
                            }
                        );

                        Response_Api.Parameters = new Classes.Return.Options()
                        {
                            Status = -1
                        };

                        Response_Api.Answers = Answers;
                        return Ok(Response_Api);
                    }

                    // Numeric street names sort by value ahead of the others, so "20", "3", "Sur"
                    // become 3, 20, Sur.
                    List<string> Numeros = NumerosCalles
                        .Where(item => int.TryParse(item, out _))
                        .OrderBy(item => int.Parse(item))
                        .ToList();

                    List<string> SinNumeros = NumerosCalles
                        .Where(item => !int.TryParse(item, out _))
                        .ToList();

                    List<string> Final = Numeros.Concat(SinNumeros).ToList();




                    foreach (string data in Final)
                    {
                        Options.Add(new Classes.Return.Entry._List._Options() { Value = data });
                    }


                    Response_Api.Question = new Classes.Return.Entry()
                    {
                        List = new Classes.Return.Entry._List()
                        {
                            Options = Options
                        }
                    };

                    // Consent text is sent first, then the PDF, then the street prompt.
                    Answers.Add(
                        new Classes.Return.Message()
                        {
                            Text = new Classes.Return.Message._Text()
                            {
                                Text = "Al continuar con el llenado de la información en la encuesta actual, usted autoriza el uso de sus datos personales y los de su vehículo exclusivamente para fines internos del condominio, incluyendo gestión de acceso, seguridad y comunicaciones internas, consulte el aviso de privacidad adjunto"
                            }
                        }
                    );

                    // The relative path resolves against the current directory, and a missing file
                    // throws into the catch block.
                    Answers.Add(new Classes.Return.Message()
                    {
                        Pdf = new Classes.Return.Message._Pdf()
                        {
                            FileName = "Aviso de privacidad.pdf",
                            Content = await System.IO.File.ReadAllBytesAsync("Files/Aviso de privacidad.pdf")
                        }
                    });

                    // Helper repeats the notice and the PDF as toolkit items, reading the file
                    // again for this copy.
                    Response_Api.Helper = new Classes.Return.Tools()
                    {
                        Toolkits = new List<Classes.Return.Tools.Toolkit>()
                        {
                            new Classes.Return.Tools.Toolkit()
                            {
                                Text = new Classes.Return.Tools.Toolkit._Text()
                                {
                                    Text = "Al continuar con el llenado de la información en la encuesta actual, usted autoriza el uso de sus datos personales y los de su vehículo exclusivamente para fines internos del condominio, incluyendo gestión de acceso, seguridad y comunicaciones internas, consulte el aviso de privacidad adjunto"
                                }
                            },
                            new Classes.Return.Tools.Toolkit()
                            {
                                Pdf = new Classes.Return.Tools.Toolkit._Pdf()
                                {
                                    FileName = "Aviso de privacidad.pdf",
                                    Content = await System.IO.File.ReadAllBytesAsync("Files/Aviso de privacidad.pdf")
                                }
                            }
                        }
                    };

                    Answers.Add(
                        new Classes.Return.Message()
                        {
                            
                            Text = new Classes.Return.Message._Text()
                            {
                                Text = "Selecciona tu calle"
                            }
                        }
                    );

                    Response_Api.Answers = Answers;

                    // Status 1 sends the chosen street to the ownership check.
                    Response_Api.Parameters = new Classes.Return.Options()
                    {
                        Status = 1
                    };

                    return Ok(Response_Api);
                }


                // Step 1: the same street check and storage as the resident flow, but under the
                // flow name Vehiculos_Crear.
                if (Body.Status == 1)
                {
                    ActionResult Rechazo = await CalleNoAsignada(Body);
                    if (Rechazo != null)
                    {
                        return Rechazo;
                    }

                    T_Variables Variable = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Flow == "Vehiculos_Crear" && u.Name == "Calle" && u.User == Body.Username);

                    if (Variable == null)
                    {
                        Variable = new T_Variables()
                        {
                            Chat = Body.Chatusername,
                            Flow = "Vehiculos_Crear",
                            Name = "Calle",
                            User = Body.Username,
                            Text = Body.Text
                        };

                        db.T_Variables.Add(Variable);
                    }
                    else
                    {
                        Variable.Text = Body.Text;
                    }

                    await db.SaveChangesAsync();

                    // Houses are ordered numbers first: "40", "5", "5B" give 5, 40, 5B.
                    List<string> NumerosCasas = await db.T_Domicilios
                        .Where(u => u.Calle == Body.Text)
                        .Select(u => u.Casa)
                        .Distinct()
                        .OrderBy(u => u)
                        .ToListAsync();


                    List<string> Numeros = NumerosCasas
                        .Where(item => int.TryParse(item, out _))
                        .OrderBy(item => int.Parse(item))
                        .ToList();

                    List<string> SinNumeros = NumerosCasas
                        .Where(item => !int.TryParse(item, out _))
                        .ToList();

                    List<string> Final = Numeros.Concat(SinNumeros).ToList();

                    foreach (string data in Final)
                    {
                        Options.Add(new Classes.Return.Entry._List._Options() { Value = data });
                    }

                    Response_Api.Question = new Classes.Return.Entry()
                    {
                        List = new Classes.Return.Entry._List()
                        {
                            Options = Options
                        }
                    };

                    Answers.Add(
                        new Classes.Return.Message()
                        {
                            Text = new Classes.Return.Message._Text()
                            {
                                Text = "Selecciona tu domicilio"
                            }
                        }
                    );

                    Response_Api.Answers = Answers;

                    // Status 2 sends the chosen house to the branch that stores it.
                    Response_Api.Parameters = new Classes.Return.Options()
                    {
                        Status = 2
                    };

                    return Ok(Response_Api);
                }

                // Step 2: the house text is stored, and the brand question follows.
                if (Body.Status == 2)
                {
                    T_Variables Variable = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Flow == "Vehiculos_Crear" && u.Name == "Casa" && u.User == Body.Username);

                    if (Variable == null)
                    {
                        Variable = new T_Variables()
                        {
                            Chat = Body.Chatusername,
                            Flow = "Vehiculos_Crear",
                            Name = "Casa",
                            User = Body.Username,
                            Text = Body.Text
                        };

                        db.T_Variables.Add(Variable);
                    }
                    else
                    {
                        Variable.Text = Body.Text;
                    }

                    await db.SaveChangesAsync();

                    Response_Api.Question = new Classes.Return.Entry()
                    {
                        Input = new Classes.Return.Entry._Input()
                        {
                            Text = new Classes.Return.Entry._Input._Text()
                            {
                                Placeholder = "Ejemplo Ford Fusion"
                            }
                        }
                    };

                    Answers.Add(
                        new Classes.Return.Message()
                        {
                            Text = new Classes.Return.Message._Text()
                            {
                                Text = "Comparteme porfavor la marca del vehiculo"
                            }
                        }
                    );



                    Response_Api.Answers = Answers;

                    // Status 3 sends the brand answer to its branch.
                    Response_Api.Parameters = new Classes.Return.Options()
                    {
                        Status = 3
                    };

                    return Ok(Response_Api);
                }


                // Step 3: Body.Text is the brand. It is stored here and later written to the
                // vehicle's Modelo column.
                if (Body.Status == 3)
                {
                    T_Variables Calle = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Flow == "Vehiculos_Crear" && u.Name == "Calle" && u.User == Body.Username);
                    T_Variables Casa = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Flow == "Vehiculos_Crear" && u.Name == "Casa" && u.User == Body.Username);

                    // Resolving the house needs the Calle and Casa variables. If either is
                    // missing, the lookup throws before the brand is stored.
                    T_Domicilios Domicilio = await db.T_Domicilios.FirstOrDefaultAsync(U => U.Calle == Calle.Text && U.Casa == Casa.Text);

                    T_Variables Marca = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Name == "Marca" && u.Flow == "Vehiculos_Crear" && u.User == Body.Username);

                    if (Marca == null)
                    {

                        Marca = new T_Variables()
                        {
                            Chat = Body.Chatusername,
                            Flow = "Vehiculos_Crear",
                            User = Body.Username,
                            Name = "Marca",
                            Text = Body.Text,

                        };

                        db.T_Variables.Add(Marca);
                    }
                    else
                    {
                        Marca.Text = Body.Text;
                    }

                    await db.SaveChangesAsync();

                    Answers.Add(new() { Text = new() { Text = "¿Cual es el color del vehiculo?" } });



                    Response_Api.Question = new Classes.Return.Entry()
                    {
                        Input = new Classes.Return.Entry._Input()
                        {
                            Text = new Classes.Return.Entry._Input._Text()
                            {
                                Placeholder = "Ejemplo Rojo"
                            }
                        }
                    };

                    Response_Api.Answers = Answers;

                    // Status 4 sends the colour answer to its branch.
                    Response_Api.Parameters = new Classes.Return.Options()
                    {
                        Status = 4
                    };

                    return Ok(Response_Api);
                }

                // Step 4: Body.Text is the colour, stored without further checks.
                if (Body.Status == 4)
                {
                    T_Variables Calle = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Flow == "Vehiculos_Crear" && u.Name == "Calle" && u.User == Body.Username);
                    T_Variables Casa = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Flow == "Vehiculos_Crear" && u.Name == "Casa" && u.User == Body.Username);
                    T_Domicilios Domicilio = await db.T_Domicilios.FirstOrDefaultAsync(U => U.Calle == Calle.Text && U.Casa == Casa.Text);

                    T_Variables Color = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Name == "Color" && u.Flow == "Vehiculos_Crear" && u.User == Body.Username);

                    if (Color == null)
                    {
                        Color = new T_Variables()
                        {
                            Chat = Body.Chatusername,
                            Flow = "Vehiculos_Crear",
                            User = Body.Username,
                            Name = "Color",
                            Text = Body.Text,

                        };

                        db.T_Variables.Add(Color);
                    }
                    else
                    {
                        Color.Text = Body.Text;
                    }

                    await db.SaveChangesAsync();

                    Answers.Add(new() { Text = new() { Text = "¿Cuales son las placas?" } });



                    Response_Api.Question = new Classes.Return.Entry()
                    {
                        Input = new Classes.Return.Entry._Input()
                        {
                            Text = new Classes.Return.Entry._Input._Text()
                            {
                                Placeholder = "Ejemplo SRFPO54"
                            }
                        }
                    };

                    Response_Api.Answers = Answers;

                    // Status 5 sends the plates answer to the duplicate check.
                    Response_Api.Parameters = new Classes.Return.Options()
                    {
                        Status = 5
                    };

                    return Ok(Response_Api);
                }

                // Step 5: Body.Text is the plate text.
                if (Body.Status == 5)
                {
                    T_Variables Calle = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Flow == "Vehiculos_Crear" && u.Name == "Calle" && u.User == Body.Username);
                    T_Variables Casa = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Flow == "Vehiculos_Crear" && u.Name == "Casa" && u.User == Body.Username);
                    T_Domicilios Domicilio = await db.T_Domicilios.FirstOrDefaultAsync(U => U.Calle == Calle.Text && U.Casa == Casa.Text);
                    // Plates count as taken only within the same house, so the same plate text can
                    // be registered at another house.
                    T_Domicilios_Vehiculos PlacasVehiculos = await db.T_Domicilios_Vehiculos.FirstOrDefaultAsync(u => u.Placas == Body.Text && u.Domicilio_ID == Domicilio.ID);

                    // On a duplicate nothing is stored and the status stays 5, so the user is
                    // asked for the plates again.
                    if (PlacasVehiculos != null)
                    {
                        Answers.Add(new() { Text = new() { Text = "Ya se encuentra el vehiculo registrado con placas " + WebUtility.HtmlEncode(PlacasVehiculos.Placas) + ", intente de nuevo porfavor" } });

                        Response_Api.Question = new Classes.Return.Entry()
                        {
                            Input = new Classes.Return.Entry._Input()
                            {
                                Text = new Classes.Return.Entry._Input._Text()
                                {
                                    Placeholder = "Ejemplo SRFPO54"
                                }
                            }
                        };

                        Response_Api.Answers = Answers;
                        Response_Api.Parameters = new Classes.Return.Options()
                        {
                            Status = 5
                        };
                        return Ok(Response_Api);
                    }

                    T_Variables Placas = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Name == "Placas" && u.Flow == "Vehiculos_Crear" && u.User == Body.Username);

                    if (Placas == null)
                    {
                        Placas = new T_Variables()
                        {
                            Chat = Body.Chatusername,
                            Flow = "Vehiculos_Crear",
                            User = Body.Username,
                            Name = "Placas",
                            Text = Body.Text,

                        };

                        db.T_Variables.Add(Placas);
                    }
                    else
                    {
                        Placas.Text = Body.Text;
                    }

                    await db.SaveChangesAsync();

                    Answers.Add(new() { Text = new() { Text = $"¿Es Automovil o Motocicleta?" } });



                    // Value holds the plain word, which matches what the lookup report compares
                    // against to choose an icon. Text adds the icon to the shown label.
                    Options.Add(new Classes.Return.Entry._List._Options() { Value = "Automovil", Text = "Automovil 🚗" });
                    Options.Add(new Classes.Return.Entry._List._Options() { Value = "Motocicleta", Text = "Motocicleta 🛵" });

                    Response_Api.Question = new Classes.Return.Entry()
                    {
                        List = new Classes.Return.Entry._List()
                        {
                            Options = Options
                        }
                    };

                    Response_Api.Answers = Answers;

                    // Status 6 sends the type answer to the summary branch.
                    Response_Api.Parameters = new Classes.Return.Options()
                    {
                        Status = 6
                    };

                    return Ok(Response_Api);
                }

                // Step 6: stores the type, then shows a summary of every collected value.
                if (Body.Status == 6)
                {
                    T_Variables Tipo = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Name == "Tipo" && u.Flow == "Vehiculos_Crear" && u.User == Body.Username);

                    if (Tipo == null)
                    {
                        Tipo = new T_Variables()
                        {
                            Chat = Body.Chatusername,
                            Flow = "Vehiculos_Crear",
                            User = Body.Username,
                            Name = "Tipo",
                            Text = Body.Text,

                        };

                        db.T_Variables.Add(Tipo);
                    }
                    else
                    {
                        Tipo.Text = Body.Text;
                    }

                    await db.SaveChangesAsync();

                    T_Variables Calle = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Flow == "Vehiculos_Crear" && u.Name == "Calle" && u.User == Body.Username);
                    T_Variables Casa = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Flow == "Vehiculos_Crear" && u.Name == "Casa" && u.User == Body.Username);

                    T_Domicilios Domicilio = await db.T_Domicilios.FirstOrDefaultAsync(U => U.Calle == Calle.Text && U.Casa == Casa.Text);

                    T_Variables Marca = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Name == "Marca" && u.Flow == "Vehiculos_Crear" && u.User == Body.Username);
                    T_Variables Color = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Name == "Color" && u.Flow == "Vehiculos_Crear" && u.User == Body.Username);
                    T_Variables Placas = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Name == "Placas" && u.Flow == "Vehiculos_Crear" && u.User == Body.Username);

                    // The summary labels the brand as Marca, although the insert writes it to
                    // Modelo.
                    Answers.Add(new() { Text = new() { Text = $"El registro del nuevo vehiculo sera el siguiente<br><br>🛣Calle: {WebUtility.HtmlEncode(Domicilio.Calle)}<br>🏠Casa: {WebUtility.HtmlEncode(Domicilio.Casa)}<br>🛻Marca: {WebUtility.HtmlEncode(Marca.Text)}<br>🎨Color: {WebUtility.HtmlEncode(Color.Text)}<br>🔖Placas: {WebUtility.HtmlEncode(Placas.Text)}<br>📜Tipo: {WebUtility.HtmlEncode(Tipo.Text)}<br><br>¿Esta seguro de registrar el nuevo vehiculo?" } });



                    Options.Add(new Classes.Return.Entry._List._Options() { Value = "Si" });
                    Options.Add(new Classes.Return.Entry._List._Options() { Value = "No" });

                    Response_Api.Question = new Classes.Return.Entry()
                    {
                        List = new Classes.Return.Entry._List()
                        {
                            Options = Options
                        }
                    };

                    Response_Api.Answers = Answers;

                    // Status 7 sends the confirmation answer to the insert branch.
                    Response_Api.Parameters = new Classes.Return.Options()
                    {
                        Status = 7
                    };

                    return Ok(Response_Api);
                }

                // Step 7: only the exact text "Si" inserts the vehicle.
                if (Body.Status == 7)
                {
                    if (Body.Text == "Si")
                    {
                        T_Variables Calle = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Flow == "Vehiculos_Crear" && u.Name == "Calle" && u.User == Body.Username);
                        T_Variables Casa = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Flow == "Vehiculos_Crear" && u.Name == "Casa" && u.User == Body.Username);

                        T_Domicilios Domicilio = await db.T_Domicilios.FirstOrDefaultAsync(U => U.Calle == Calle.Text && U.Casa == Casa.Text);

                        T_Variables Marca = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Name == "Marca" && u.Flow == "Vehiculos_Crear" && u.User == Body.Username);
                        T_Variables Tipo = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Name == "Tipo" && u.Flow == "Vehiculos_Crear" && u.User == Body.Username);
                        T_Variables Placas = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Name == "Placas" && u.Flow == "Vehiculos_Crear" && u.User == Body.Username);
                        T_Variables Color = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Name == "Color" && u.Flow == "Vehiculos_Crear" && u.User == Body.Username);

                        // The brand text fills Modelo. Colour, plates and type are copied as
                        // stored, and the row is tied to the house by its ID.
                        T_Domicilios_Vehiculos NewVehiculo = new T_Domicilios_Vehiculos()
                        {
                            Modelo = Marca.Text,
                            Color = Color.Text,
                            Placas = Placas.Text,
                            Tipo = Tipo.Text,
                            Domicilio_ID = Domicilio.ID
                        };

                        db.T_Domicilios_Vehiculos.Add(NewVehiculo);
                        // A single SaveChangesAsync commits the new vehicle. If it fails, the
                        // catch block ends the flow.
                        await db.SaveChangesAsync();

                        Answers.Add(
                            new Classes.Return.Message()
                            {
                                Text = new Classes.Return.Message._Text()
                                {
                                    Text = "✅El vehiculo fue registrado con exito✅, le gustaria realizar el registro de otro vehiculo?"
                                }
                            }
                        );

                        Options.Add(new Classes.Return.Entry._List._Options() { Value = "Si" });
                        Options.Add(new Classes.Return.Entry._List._Options() { Value = "No" });

                        Response_Api.Question = new Classes.Return.Entry()
                        {
                            List = new Classes.Return.Entry._List()
                            {
                                Options = Options
                            }
                        };

                        Response_Api.Answers = Answers;

                        // Both the insert and the skip lead to status 8.
                        Response_Api.Parameters = new Classes.Return.Options()
                        {
                            Status = 8
                        };

                        return Ok(Response_Api);
                    }

                    Answers.Add(
                            new Classes.Return.Message()
                            {
                                Text = new Classes.Return.Message._Text()
                                {
                                    Text = "❌No se hizo el registro❌, ¿Le gustaria registrar otro vehiculo?"
                                }
                            }
                        );

                    Options.Add(new Classes.Return.Entry._List._Options() { Value = "Si" });
                    Options.Add(new Classes.Return.Entry._List._Options() { Value = "No" });

                    Response_Api.Question = new Classes.Return.Entry()
                    {
                        List = new Classes.Return.Entry._List()
                        {
                            Options = Options
                        }
                    };

                    Response_Api.Answers = Answers;

                    Response_Api.Parameters = new Classes.Return.Options()
                    {
                        Status = 8
                    };

                    return Ok(Response_Api);
                }

                // Step 8: "Si" restarts at the street prompt with status 1.
                if (Body.Status == 8)
                {
                    if (Body.Text == "Si")
                    {
                        List<string> NumerosCalles = await db.T_Representantes
                       .Where(u => u.Usuario == Body.Username)
                       .Select(u => u.Calle)
                       .Distinct()
                       .OrderBy(u => u)
                       .ToListAsync();


                        // Streets are put in numeric-first order, as at step 0.
                        List<string> Numeros = NumerosCalles
                            .Where(item => int.TryParse(item, out _))
                            .OrderBy(item => int.Parse(item))
                            .ToList();

                        List<string> SinNumeros = NumerosCalles
                            .Where(item => !int.TryParse(item, out _))
                            .ToList();

                        List<string> Final = Numeros.Concat(SinNumeros).ToList();

                        foreach (string data in Final)
                        {
                            Options.Add(new Classes.Return.Entry._List._Options() { Value = data });
                        }


                        Response_Api.Question = new Classes.Return.Entry()
                        {
                            List = new Classes.Return.Entry._List()
                            {
                                Options = Options
                            }
                        };

                        Answers.Add(
                            new Classes.Return.Message()
                            {
                                Text = new Classes.Return.Message._Text()
                                {
                                    Text = "Selecciona tu calle"
                                }
                            }
                        );

                        Response_Api.Answers = Answers;

                        Response_Api.Parameters = new Classes.Return.Options()
                        {
                            Status = 1
                        };

                        return Ok(Response_Api);
                    }


                    // Any answer other than "Si" ends the flow.
                    Answers.Add(
                        new Classes.Return.Message()
                        {
                            Text = new Classes.Return.Message._Text()
                            {
                                Text = "Flujo terminado"
                            }
                        }
                    );

                    Response_Api.Parameters = new Classes.Return.Options()
                    {
                        Status = -1
                    };

                    Response_Api.Answers = Answers;
                    return Ok(Response_Api);
                }

                // Fallback for Status values outside 0 to 8; it ends the flow.
                Answers.Add(
                   new Classes.Return.Message()
                   {
                       Text = new Classes.Return.Message._Text()
                       {
                           Text = "Flujo terminado"
                       }
                   }
               );

                Response_Api.Parameters = new Classes.Return.Options()
                {
                    Status = -1
                };

                Response_Api.Answers = Answers;


                return Ok(Response_Api);
            }
            catch (Exception e)
            {
                // Catch reply: the exception's message plus the end notice, with status -1 and
                // HTTP 200.
                Answers.Add(
                    new Classes.Return.Message()
                    {
                        Text = new Classes.Return.Message._Text()
                        {
                            Text = "Ocurrio un error en el flujo " + e.Message
                        }
                    }
                );
                Answers.Add(
                    new Classes.Return.Message()
                    {
                        Text = new Classes.Return.Message._Text()
                        {
                            Text = "Flujo terminado"
                        }
                    }
                );

                Response_Api.Parameters = new Classes.Return.Options()
                {
                    Status = -1
                };

                Response_Api.Answers = Answers;

                return Ok(Response_Api);
            }

        }
    }
}
