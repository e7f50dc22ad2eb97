/*
 * Runs a step-by-step chat dialogue in which a resident picks one of their addresses and a visit
 * type, enters the visitor's name, phone, date and optional instructions, confirms, and receives a
 * stored permit plus a QR image. Each request carries a `Status` number saying which step is
 * answering, and every response sets the next `Status` for the client to send back. Answers are
 * kept between requests as `T_Variables` rows keyed by chat, flow name, variable name and user,
 * and later steps read those rows back. The steps therefore depend on order: the final step reads
 * the address, type, name, phone, date and instructions rows that earlier steps wrote. Database
 * access goes through the Entity Framework Core context `db`, and QRCoder with SkiaSharp draw the
 * PNG.
 */
using Microsoft.AspNetCore.Http;
using Fraccionamiento.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using System.Net;
using System.Security.Claims;
using Fraccionamiento.Classes;
using QRCoder;
using SkiaSharp;

namespace Fraccionamiento.Controllers
{
    public partial class ResidentesController : ControllerBase
    {
        /// <summary>
        /// Handles one turn of the dialogue. It branches on `Body.Status`, stores `Body.Text` under
        /// the variable that step collects, and returns a `Return` payload with messages, an
        /// optional question (a list of choices or a text input) and the next status. Status -1
        /// ends the flow. Every path, including failures, answers with HTTP 200, so the client
        /// learns the outcome from `Parameters.Status` and the messages, not from the HTTP code.
        /// </summary>
        [HttpPost("[action]")]
        public async Task<ActionResult> Generar_Permiso_Temporal([FromBody] Message Body)
        {
            // The response object is built up piece by piece in each branch; only the fields a
            // branch sets are filled.
            Return Response_Api = new Return();
            // Chat bubbles shown to the user, in the order they are added.
            List<Return.Message> Answers = new List<Return.Message>();
            // Choices for a list question: `Value` is what the client sends back as `Body.Text` on
            // the next turn, and `Text`, when set, is the label shown.
            List<Return.Entry._List._Options> Options = new List<Return.Entry._List._Options>();
            try
            {
                // Status 0 starts the flow. The number of addresses linked to the user decides the
                // first question: none ends the flow, one skips the street and house questions,
                // and several ask for the street.
                if (Body.Status == 0)
                {
                    // Residents are matched by comparing the stored email column with
                    // `Body.Username`, so the username is expected to be the resident's email.
                    List<T_Domicilios_Residentes> Residentes = await db.T_Domicilios_Residentes.Where(u => u.Correo == Body.Username).ToListAsync();
                    if (Residentes.Count == 0)
                    {
                        // No linked address: the flow ends at once with status -1 and nothing is
                        // stored.
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Su usuario no esta asignado a ningun domicilio o no se ha registrado en la app, si esto es un error contacte a su administrador porfavor" } });
                        Response_Api.Answers = Answers;
                        Response_Api.Parameters = new Return.Options { Status = -1 };
                        return Ok(Response_Api);
                    }
                    else if (Residentes.Count == 1)
                    {
                        // With exactly one link, that address is used directly and steps 1 and 2
                        // are skipped.
                        T_Domicilios Domicilio = await db.T_Domicilios.Where(u => u.ID == Residentes.FirstOrDefault().Domicilio_ID).FirstOrDefaultAsync();
                        // Stored answers follow an upsert pattern: find the row for this chat,
                        // flow, variable name and user, create it if missing, otherwise overwrite
                        // it. Later turns then always find at most the row this flow wrote, and a
                        // restarted flow replaces the earlier values instead of adding rows.
                        T_Variables VariableDomicilio = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Residentes_Generar_Permiso_Temporal" && u.Name == "Domicilio" && u.User == Body.Username).FirstOrDefaultAsync();
                        if (VariableDomicilio == null)
                        {
                            // The address is stored by ID in `Number`, while text answers go to
                            // `Text`. The confirmation step reads `Number` back to load the
                            // address and to fill the permit's `Casa_ID`.
                            VariableDomicilio = new T_Variables { Chat = Body.Chatusername, Flow = "Residentes_Generar_Permiso_Temporal", Name = "Domicilio", User = Body.Username, Number = Domicilio.ID };
                            db.T_Variables.Add(VariableDomicilio);
                        }
                        else
                        {
                            VariableDomicilio.Number = Domicilio.ID;
                        }
                        await db.SaveChangesAsync();
                        // Visit types are sorted by name in the database, and only those with
                        // `Permiso == 0` are offered. The name is the option value because step 3
                        // finds the type again by an exact name match.
                        List<T_Tipos_Visitas> Tipos = await db.T_Tipos_Visitas.OrderBy(u => u.Nombre).ToListAsync();
                        foreach (T_Tipos_Visitas Tipo in Tipos.Where(u => u.Permiso == 0).ToList())
                        {
                            Options.Add(new Return.Entry._List._Options { Value = Tipo.Nombre, Text = Tipo.Nombre + " " + Tipo.Emoji });
                        }
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Selecciona el tipo de visita que tendras" } });
                        Response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = Options } };
                        Response_Api.Hint = new Return.Tooltip { Text = new Return.Tooltip._Text { Text = "Para ver el tutorial, siga este enlace <a href=\"https://youtu.be/08mP5Lk00AM\" target=\"_blank\">aqui</a>" } };
                        Response_Api.Helper = new Return.Tools { Toolkits = new List<Return.Tools.Toolkit> { new Return.Tools.Toolkit { Text = new Return.Tools.Toolkit._Text { Text= "Para ver el tutorial, siga este enlace <a href=\"https://youtu.be/08mP5Lk00AM\" target=\"_blank\">aqui</a>" } } } };
                        Response_Api.Answers = Answers;
                        // Status 3 is next because the address is already known.
                        Response_Api.Parameters = new Return.Options { Status = 3 };
                        return Ok(Response_Api);
                    }
                    // Several linked addresses: the user first picks a street, then a house on
                    // that street in step 1.
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Selecciona la calle" } });
                    List<string> ListadoCalles = new List<string>();
                    // One query per linked address to read its street.
                    foreach (var item in Residentes)
                    {
                        T_Domicilios Domicilio = await db.T_Domicilios.Where(u => u.ID == item.Domicilio_ID).FirstOrDefaultAsync();
                        ListadoCalles.Add(Domicilio.Calle);
                    }
                    // `Distinct` collapses addresses on the same street into one option; for
                    // example, links to houses 3 and 8 on one street and 5 on another give two
                    // choices. The order follows the order in which the links were returned.
                    foreach (var item in ListadoCalles.Distinct())
                    {
                        Options.Add(new Return.Entry._List._Options { Value = item });
                    }
                    // Street options carry only `Value`, so the street name itself is shown and
                    // sent back.
                    Response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = Options } };
                    Response_Api.Hint = new Return.Tooltip { Text = new Return.Tooltip._Text { Text = "Para ver el tutorial, siga este enlace <a href=\"https://youtu.be/08mP5Lk00AM\" target=\"_blank\">aqui</a>" } };
                    Response_Api.Helper = new Return.Tools { Toolkits = new List<Return.Tools.Toolkit> { new Return.Tools.Toolkit { Text = new Return.Tools.Toolkit._Text { Text = "Para ver el tutorial, siga este enlace <a href=\"https://youtu.be/08mP5Lk00AM\" target=\"_blank\">aqui</a>" } } } };
                    Response_Api.Answers = Answers;
                    // Status 1 tells the client that the next answer is the chosen street.
                    Response_Api.Parameters = new Return.Options { Status = 1 };
                    return Ok(Response_Api);
                }
                else if (Body.Status == 1)
                {
                    T_Variables VariableCalle = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Residentes_Generar_Permiso_Temporal" && u.Name == "Calle" && u.User == Body.Username).FirstOrDefaultAsync();
                    if (VariableCalle == null)
                    {
                        VariableCalle = new T_Variables { Chat = Body.Chatusername, Flow = "Residentes_Generar_Permiso_Temporal", Name = "Calle", User = Body.Username, Text = Body.Text };
                        db.T_Variables.Add(VariableCalle);
                    }
                    else
                    {
                        VariableCalle.Text = Body.Text;
                    }
                    await db.SaveChangesAsync();
                    // Houses are filtered to those linked to this user and lying on the chosen
                    // street. If the text matches none of the user's streets, the list comes back
                    // empty.
                    List<T_Domicilios_Residentes> Residentes = await db.T_Domicilios_Residentes.Where(u => u.Correo == Body.Username).ToListAsync();
                    List<string> ListadoCasas = new List<string>();
                    foreach (var item in Residentes)
                    {
                        // Each link is checked against the street in its own query, and links
                        // whose address is on another street are skipped.
                        T_Domicilios Domicilio = await db.T_Domicilios.Where(u => u.ID == item.Domicilio_ID && u.Calle == Body.Text).FirstOrDefaultAsync();
                        if (Domicilio != null)
                        {
                            ListadoCasas.Add(Domicilio.Casa);
                        }
                    }
                    // House labels that parse as integers come first in numeric order, and all
                    // other labels follow in their original order. For example, "10", "2", "A",
                    // "1B" become "2", "10", "A", "1B", whereas a plain string sort would put "10"
                    // before "2". The labels keep their original text: "07" sorts as 7 but is
                    // still shown as "07".
                    List<string> CasasNumericas = ListadoCasas.Where(item => int.TryParse(item, out _)).OrderBy(item => int.Parse(item)).ToList();
                    List<string> CasasAlfanumericas = ListadoCasas.Where(item => !int.TryParse(item, out _)).ToList();
                    List<string> CasasOrdenadas = CasasNumericas.Concat(CasasAlfanumericas).ToList();
                    foreach (var item in CasasOrdenadas)
                    {
                        Options.Add(new Return.Entry._List._Options { Value = item });
                    }
                    Response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = Options } };
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Selecciona el domicilio" } });
                    Response_Api.Answers = Answers;
                    // Status 2 tells the client that the next answer is the house label.
                    Response_Api.Parameters = new Return.Options { Status = 2 };
                    return Ok(Response_Api);
                }
                else if (Body.Status == 2)
                {
                    T_Variables Casa = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Residentes_Generar_Permiso_Temporal" && u.Name == "Casa" && u.User == Body.Username).FirstOrDefaultAsync();
                    if (Casa == null)
                    {
                        Casa = new T_Variables { Chat = Body.Chatusername, Flow = "Residentes_Generar_Permiso_Temporal", Name = "Casa", User = Body.Username, Text = Body.Text };
                        db.T_Variables.Add(Casa);
                    }
                    else
                    {
                        Casa.Text = Body.Text;
                    }
                    // The house is saved before the lookup, so it stays stored even when the
                    // address is not found.
                    await db.SaveChangesAsync();
                    // Step 1 must have run in this chat for the street row to exist, because it
                    // supplies the other half of the address key.
                    T_Variables Calle = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Residentes_Generar_Permiso_Temporal" && u.Name == "Calle" && u.User == Body.Username).FirstOrDefaultAsync();
                    // The address must match the stored house and street and must also be linked
                    // to this user in `T_Domicilios_Residentes`. A label typed freely that belongs
                    // to someone else's address therefore is not accepted. All three conditions
                    // are evaluated in one query.
                    T_Domicilios Domicilio = await db.T_Domicilios.Where(u => u.Casa == Casa.Text && u.Calle == Calle.Text && db.T_Domicilios_Residentes.Any(r => r.Correo == Body.Username && r.Domicilio_ID == u.ID)).FirstOrDefaultAsync();
                    // When nothing matches, the reply repeats status 2 with only a warning and no
                    // option list, so the next text is again treated as a house label.
                    if (Domicilio == null)
                    {
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "⚠️No se encontro el domicilio, selecciona el domicilio" } });
                        Response_Api.Answers = Answers;
                        Response_Api.Parameters = new Return.Options { Status = 2 };
                        return Ok(Response_Api);
                    }
                    // This overwrites any address ID stored by an earlier run of the flow, so the
                    // permit is always built for the address chosen last.
                    T_Variables VariableDomicilio = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Residentes_Generar_Permiso_Temporal" && u.Name == "Domicilio" && u.User == Body.Username).FirstOrDefaultAsync();
                    if (VariableDomicilio == null)
                    {
                        VariableDomicilio = new T_Variables { Chat = Body.Chatusername, Flow = "Residentes_Generar_Permiso_Temporal", Name = "Domicilio", User = Body.Username, Number = Domicilio.ID };
                        db.T_Variables.Add(VariableDomicilio);
                    }
                    else
                    {
                        VariableDomicilio.Number = Domicilio.ID;
                    }
                    await db.SaveChangesAsync();
                    List<T_Tipos_Visitas> Tipos = await db.T_Tipos_Visitas.OrderBy(u => u.Nombre).ToListAsync();
                    foreach (T_Tipos_Visitas Tipo in Tipos.Where(u => u.Permiso == 0).ToList())
                    {
                        Options.Add(new Return.Entry._List._Options { Value = Tipo.Nombre, Text = Tipo.Nombre + " " + Tipo.Emoji });
                    }
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Selecciona el tipo de visita que tendras" } });
                    Response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = Options } };
                    Response_Api.Answers = Answers;
                    // Same visit-type list as in status 0, without the tutorial hint and helper.
                    Response_Api.Parameters = new Return.Options { Status = 3 };
                    return Ok(Response_Api);
                }
                else if (Body.Status == 3)
                {
                    // Found by exact name, matching the option `Value` sent in status 0 or 2.
                    T_Tipos_Visitas Tipo = await db.T_Tipos_Visitas.Where(u => u.Nombre == Body.Text).FirstOrDefaultAsync();
                    T_Variables VariableTipo = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Residentes_Generar_Permiso_Temporal" && u.Name == "Tipo" && u.User == Body.Username).FirstOrDefaultAsync();
                    if (VariableTipo == null)
                    {
                        // The type ID, not the name, is kept. The summary and confirmation steps
                        // reload the type by ID to read its name and allowed hours.
                        VariableTipo = new T_Variables { Chat = Body.Chatusername, Flow = "Residentes_Generar_Permiso_Temporal", Name = "Tipo", User = Body.Username, Number = Tipo.ID };
                        db.T_Variables.Add(VariableTipo);
                    }
                    else
                    {
                        VariableTipo.Number = Tipo.ID;
                    }
                    await db.SaveChangesAsync();
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Cual es el nombre a registrar?" } });
                    // Status 4 tells the client that the next text is the visitor's name.
                    Response_Api.Parameters = new Return.Options { Status = 4 };
                    Response_Api.Question = new Return.Entry { Input = new Return.Entry._Input { Text = new Return.Entry._Input._Text { Placeholder = "Walmart" } } };
                    Response_Api.Answers = Answers;
                    return Ok(Response_Api);
                }
                else if (Body.Status == 4)
                {
                    T_Variables VariableNombre = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Residentes_Generar_Permiso_Temporal" && u.Name == "Nombre" && u.User == Body.Username).FirstOrDefaultAsync();
                    if (VariableNombre == null)
                    {
                        VariableNombre = new T_Variables { Chat = Body.Chatusername, Flow = "Residentes_Generar_Permiso_Temporal", Name = "Nombre", User = Body.Username, Text = Body.Text };
                        db.T_Variables.Add(VariableNombre);
                    }
                    else
                    {
                        VariableNombre.Text = Body.Text;
                    }
                    // The phone is not checked here; whatever text arrives in step 5 is stored as
                    // it is.
                    await db.SaveChangesAsync();
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Cual es el numero de telefono?" } });
                    Response_Api.Parameters = new Return.Options { Status = 5 };
                    Response_Api.Question = new Return.Entry { Input = new Return.Entry._Input { Text = new Return.Entry._Input._Text { Placeholder = "3345679988" } } };
                    Response_Api.Answers = Answers;
                    return Ok(Response_Api);
                }
                else if (Body.Status == 5)
                {
                    T_Variables VariableNumero = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Residentes_Generar_Permiso_Temporal" && u.Name == "Numero" && u.User == Body.Username).FirstOrDefaultAsync();
                    if (VariableNumero == null)
                    {
                        VariableNumero = new T_Variables { Chat = Body.Chatusername, Flow = "Residentes_Generar_Permiso_Temporal", Name = "Numero", User = Body.Username, Text = Body.Text };
                        db.T_Variables.Add(VariableNumero);
                    }
                    else
                    {
                        VariableNumero.Text = Body.Text;
                    }
                    await db.SaveChangesAsync();
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Cuando sera el dia de la visita?, el formato debera ser igual a DD/MM/AAAA, por default se coloca el dia de hoy" } });
                    Response_Api.Parameters = new Return.Options { Status = 6 };
                    // `DateTime.Today` is the server's local date at midnight.
                    DateTime d = DateTime.Today;
                    // The default value is padded to the same DD/MM/YYYY shape that step 9 splits
                    // on "/": for day 5 of month 3 the text starts "05/03/", followed by the
                    // four-digit year.
                    Response_Api.Question = new Return.Entry { Input = new Return.Entry._Input { Text = new Return.Entry._Input._Text { Placeholder = "DD/MM/AAAA", Value = d.Day.ToString("00") + "/" + d.Month.ToString("00") + "/" + d.Year.ToString("0000") } } };
                    Response_Api.Answers = Answers;
                    return Ok(Response_Api);
                }
                else if (Body.Status == 6)
                {
                    T_Variables VariableFecha = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Residentes_Generar_Permiso_Temporal" && u.Name == "Fecha" && u.User == Body.Username).FirstOrDefaultAsync();
                    if (VariableFecha == null)
                    {
                        VariableFecha = new T_Variables { Chat = Body.Chatusername, Flow = "Residentes_Generar_Permiso_Temporal", Name = "Fecha", User = Body.Username, Text = Body.Text };
                        db.T_Variables.Add(VariableFecha);
                    }
                    else
                    {
                        VariableFecha.Text = Body.Text;
                    }
                    await db.SaveChangesAsync();
                    // This asks whether to leave instructions for the gatehouse, as a yes/no
                    // choice.
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Te gustaria dejar indicaciones especificas a caseta?" } });
                    // Status 7 tells the client that the next answer is "Si" or "No".
                    Response_Api.Parameters = new Return.Options { Status = 7 };
                    Options.Add(new Return.Entry._List._Options { Value = "Si" });
                    Options.Add(new Return.Entry._List._Options { Value = "No" });
                    Response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = Options } };
                    Response_Api.Answers = Answers;
                    return Ok(Response_Api);
                }
                else if (Body.Status == 7)
                {
                    T_Variables VariableIndicaciones = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Residentes_Generar_Permiso_Temporal" && u.Name == "Indicaciones" && u.User == Body.Username).FirstOrDefaultAsync();
                    if (VariableIndicaciones == null)
                    {
                        // The instructions row is created or emptied on every pass. This keeps a
                        // value from an earlier run out of the new permit when the user answers
                        // "No", and it ensures the row exists for step 8, which updates it without
                        // creating it.
                        VariableIndicaciones = new T_Variables { Chat = Body.Chatusername, Flow = "Residentes_Generar_Permiso_Temporal", Name = "Indicaciones", User = Body.Username, Text = "" };
                        db.T_Variables.Add(VariableIndicaciones);
                    }
                    else
                    {
                        VariableIndicaciones.Text = "";
                    }
                    await db.SaveChangesAsync();
                    // Only the exact text "Si" leads to the instructions input. Any other answer,
                    // including a different case, goes straight to the summary.
                    if (Body.Text == "Si")
                    {
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Enviame las indicaciones porfavor" } });
                        Response_Api.Parameters = new Return.Options { Status = 8 };
                        Response_Api.Question = new Return.Entry { Input = new Return.Entry._Input { Text = new Return.Entry._Input._Text { Placeholder = "Ejemplo, El evento es en la terraza 5.5" } } };
                        Response_Api.Answers = Answers;
                        return Ok(Response_Api);
                    }
                    // The address row read here is not used in building the summary.
                    T_Variables VariableDomicilio = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Residentes_Generar_Permiso_Temporal" && u.Name == "Domicilio" && u.User == Body.Username).FirstOrDefaultAsync();
                    T_Variables VariableTipo = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Residentes_Generar_Permiso_Temporal" && u.Name == "Tipo" && u.User == Body.Username).FirstOrDefaultAsync();
                    T_Variables VariableNombre = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Residentes_Generar_Permiso_Temporal" && u.Name == "Nombre" && u.User == Body.Username).FirstOrDefaultAsync();
                    T_Variables VariableNumero = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Residentes_Generar_Permiso_Temporal" && u.Name == "Numero" && u.User == Body.Username).FirstOrDefaultAsync();
                    T_Variables VariableFecha = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Residentes_Generar_Permiso_Temporal" && u.Name == "Fecha" && u.User == Body.Username).FirstOrDefaultAsync();
                    // The type is reloaded by the ID stored in step 3 so its display name can
                    // appear in the summary.
                    T_Tipos_Visitas Tipo = await db.T_Tipos_Visitas.Where(u => u.ID == VariableTipo.Number).FirstOrDefaultAsync();
                    // The summary is HTML with `<br>` line breaks, so every value the user typed
                    // is HTML-encoded and shown as text rather than read as markup.
                    string Notificacion = "La informacion que se registrara es la siguiente<br><br>Tipo: " + WebUtility.HtmlEncode(Tipo.Nombre) + "<br>Nombre: " + WebUtility.HtmlEncode(VariableNombre.Text) + "<br>Numero: " + WebUtility.HtmlEncode(VariableNumero.Text) + "<br>Fecha: " + WebUtility.HtmlEncode(VariableFecha.Text) + "<br><br>Esta seguro de realizar el registro?";
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = Notificacion } });
                    // Status 9 tells the client that the next answer confirms or cancels the
                    // permit.
                    Response_Api.Parameters = new Return.Options { Status = 9 };
                    Options.Add(new Return.Entry._List._Options { Value = "Si" });
                    Options.Add(new Return.Entry._List._Options { Value = "No" });
                    Response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = Options } };
                    Response_Api.Answers = Answers;
                    return Ok(Response_Api);
                }
                else if (Body.Status == 8)
                {
                    T_Variables VariableIndicaciones = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Residentes_Generar_Permiso_Temporal" && u.Name == "Indicaciones" && u.User == Body.Username).FirstOrDefaultAsync();
                    // This relies on the row created or emptied in step 7; the reply to step 7 is
                    // the only place that leads here.
                    VariableIndicaciones.Text = Body.Text;
                    await db.SaveChangesAsync();
                    T_Variables VariableDomicilio = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Residentes_Generar_Permiso_Temporal" && u.Name == "Domicilio" && u.User == Body.Username).FirstOrDefaultAsync();
                    T_Variables VariableTipo = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Residentes_Generar_Permiso_Temporal" && u.Name == "Tipo" && u.User == Body.Username).FirstOrDefaultAsync();
                    T_Variables VariableNombre = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Residentes_Generar_Permiso_Temporal" && u.Name == "Nombre" && u.User == Body.Username).FirstOrDefaultAsync();
                    T_Variables VariableNumero = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Residentes_Generar_Permiso_Temporal" && u.Name == "Numero" && u.User == Body.Username).FirstOrDefaultAsync();
                    T_Variables VariableFecha = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Residentes_Generar_Permiso_Temporal" && u.Name == "Fecha" && u.User == Body.Username).FirstOrDefaultAsync();
                    T_Tipos_Visitas Tipo = await db.T_Tipos_Visitas.Where(u => u.ID == VariableTipo.Number).FirstOrDefaultAsync();
                    // `Body.Text` is the value just saved, so using it here gives the same text as
                    // reading the row back.
                    string Notificacion = "La informacion que se registrara es la siguiente<br><br>Tipo: " + WebUtility.HtmlEncode(Tipo.Nombre) + "<br>Nombre: " + WebUtility.HtmlEncode(VariableNombre.Text) + "<br>Numero: " + WebUtility.HtmlEncode(VariableNumero.Text) + "<br>Fecha: " + WebUtility.HtmlEncode(VariableFecha.Text) + "<br>Indicaciones: " + WebUtility.HtmlEncode(Body.Text) + "<br><br>Esta seguro de realizar el registro?";
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = Notificacion } });
                    Response_Api.Parameters = new Return.Options { Status = 9 };
                    Options.Add(new Return.Entry._List._Options { Value = "Si" });
                    Options.Add(new Return.Entry._List._Options { Value = "No" });
                    Response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = Options } };
                    Response_Api.Answers = Answers;
                    return Ok(Response_Api);
                }
                else if (Body.Status == 9)
                {
                    // Exact, case-sensitive match, as in step 7.
                    if (Body.Text == "Si")
                    {
                        T_Variables VariableDomicilio = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Residentes_Generar_Permiso_Temporal" && u.Name == "Domicilio" && u.User == Body.Username).FirstOrDefaultAsync();
                        T_Variables VariableTipo = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Residentes_Generar_Permiso_Temporal" && u.Name == "Tipo" && u.User == Body.Username).FirstOrDefaultAsync();
                        T_Variables VariableNombre = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Residentes_Generar_Permiso_Temporal" && u.Name == "Nombre" && u.User == Body.Username).FirstOrDefaultAsync();
                        T_Variables VariableNumero = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Residentes_Generar_Permiso_Temporal" && u.Name == "Numero" && u.User == Body.Username).FirstOrDefaultAsync();
                        // Holds an empty string when the user declined instructions, because step
                        // 7 always writes this row.
                        T_Variables VariableIndicaciones = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Residentes_Generar_Permiso_Temporal" && u.Name == "Indicaciones" && u.User == Body.Username).FirstOrDefaultAsync();
                        T_Variables VariableFecha = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Residentes_Generar_Permiso_Temporal" && u.Name == "Fecha" && u.User == Body.Username).FirstOrDefaultAsync();
                        T_Tipos_Visitas Tipo = await db.T_Tipos_Visitas.Where(u => u.ID == VariableTipo.Number).FirstOrDefaultAsync();
                        T_Domicilios Domicilio = await db.T_Domicilios.Where(u => u.ID == VariableDomicilio.Number).FirstOrDefaultAsync();
                        // The stored date text is split on "/" into day, month and year, so parts
                        // 2, 1 and 0 feed the year, month and day arguments. Text with fewer than
                        // three parts, non-numeric parts or an impossible day throws, and the
                        // catch block ends the flow.
                        string[] partes = VariableFecha.Text.Split("/");
                        DateTime FechaAutorizada = new DateTime(Convert.ToInt32(partes[2]), Convert.ToInt32(partes[1]), Convert.ToInt32(partes[0]));
                        // The visit type's start and end hours are stored as "HH:MM" text. For
                        // example, "08:30" gives hour 8 and minute 30, and "18:00" gives hour 18
                        // and minute 0.
                        int HorarioInicioHora = Convert.ToInt32(Tipo.Horario_Inicio.Split(":")[0]);
                        int HorarioInicioMinuto = Convert.ToInt32(Tipo.Horario_Inicio.Split(":")[1]);
                        int HorarioFinHora = Convert.ToInt32(Tipo.Horario_Fin.Split(":")[0]);
                        int HorarioFinMinuto = Convert.ToInt32(Tipo.Horario_Fin.Split(":")[1]);
                        // The date is rebuilt with the type's start time, so the permit window
                        // begins on the chosen day at that hour, with seconds set to zero.
                        FechaAutorizada = new DateTime(FechaAutorizada.Year, FechaAutorizada.Month, FechaAutorizada.Day, HorarioInicioHora, HorarioInicioMinuto, 0);
                        // The end of the window is on the same day at the type's end time, so a
                        // window never spans midnight.
                        DateTime FechaLimite = new DateTime(FechaAutorizada.Year, FechaAutorizada.Month, FechaAutorizada.Day, HorarioFinHora, HorarioFinMinuto, 0);
                        // The check is made against the server's local time. A permit for today
                        // with an end time of 18:00 is refused when confirmed at 18:05, and so is
                        // any permit whose date has already passed. A start time that has passed
                        // does not block it.
                        if (DateTime.Now > FechaLimite)
                        {
                            Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "⚠️El horario para " + WebUtility.HtmlEncode(Tipo.Nombre) + " es hasta las " + Tipo.Horario_Fin + "⚠️, le gustaria generar otro codigo de acceso?" } });
                            // Nothing is saved on refusal; the flow moves to the "generate
                            // another?" question.
                            Response_Api.Parameters = new Return.Options { Status = 10 };
                            Options.Add(new Return.Entry._List._Options { Value = "Si" });
                            Options.Add(new Return.Entry._List._Options { Value = "No" });
                            Response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = Options } };
                            Response_Api.Answers = Answers;
                            return Ok(Response_Api);
                        }
                        // The permit stores the address ID from the variables, the chosen window,
                        // the type, the visitor's name and the instructions, with `Uso` starting
                        // at 0. The phone number is shown in the summary but is not written to the
                        // permit.
                        T_Permisos Nuevo = new T_Permisos { Casa_ID = VariableDomicilio.Number, Comentarios = VariableIndicaciones.Text, Fecha_Inicio = FechaAutorizada, Fecha_Final = FechaLimite, Tipo_ID = Tipo.ID, Uso = 0, Nombre = VariableNombre.Text };
                        db.T_Permisos.Add(Nuevo);
                        // The permit is saved before the QR is built because the QR text includes
                        // `Nuevo.ID`, which Entity Framework fills in from the database-generated
                        // key on save.
                        await db.SaveChangesAsync();
                        // The QR payload joins a fixed prefix, the street, the house label and the
                        // new permit ID with underscores. An underscore inside a street or house
                        // label cannot be told apart from the separators.
                        string ContenidoQr = "Velleza_" + Domicilio.Calle + "_" + Domicilio.Casa + "_" + Nuevo.ID;
                        using QRCodeGenerator qrGenerator = new QRCodeGenerator();
                        using QRCodeData qrCodeData = qrGenerator.CreateQrCode(ContenidoQr, QRCodeGenerator.ECCLevel.Q);
                        using QRCode qrCode = new QRCode(qrCodeData);
                        // Each module is drawn as a 10-pixel square, so the image side equals the
                        // module count times 10. For a matrix of 29 rows, this gives 290.
                        int size = qrCodeData.ModuleMatrix.Count * 10;
                        // The bitmap is 40 pixels taller than the code, which leaves a white strip
                        // below it; for 29 rows it is 290 by 330.
                        int newHeight = size + 40;
                        using SKBitmap bitmap = new SKBitmap(size, newHeight);
                        using (SKCanvas canvas = new SKCanvas(bitmap))
                        {
                            // White fill first, so unset modules and the extra strip stay white
                            // and only set modules are painted black.
                            canvas.Clear(SKColors.White);
                            using (SKPaint paint = new SKPaint())
                            {
                                paint.Color = SKColors.Black;
                                paint.IsAntialias = true;
                                // The matrix is walked row by row (y) and column by column (x),
                                // with true marking a dark module.
                                for (int y = 0; y < qrCodeData.ModuleMatrix.Count; y++)
                                {
                                    for (int x = 0; x < qrCodeData.ModuleMatrix[y].Count; x++)
                                    {
                                        if (qrCodeData.ModuleMatrix[y][x])
                                        {
                                            // The centering offset is (size - count * 10) / 2,
                                            // which is 0 because size was computed as count * 10.
                                            // The module at (x, y) therefore starts at pixel (x *
                                            // 10, y * 10), and the extra 40 pixels stay at the
                                            // bottom.
                                            float rectX = (size - qrCodeData.ModuleMatrix.Count * 10) / 2 + x * 10;
                                            float rectY = (size - qrCodeData.ModuleMatrix.Count * 10) / 2 + y * 10;
                                            canvas.DrawRect(new SKRect(rectX, rectY, rectX + 10, rectY + 10), paint); // Ajustar el tamaño del módulo aquí (10)
                                        }
                                    }
                                }
                            }
                        }
                        byte[] ImagenQr;
                        // The canvas has been disposed by this point, so drawing is finished
                        // before the bitmap is turned into an image.
                        using (SKImage image = SKImage.FromBitmap(bitmap))
                        using (SKData data = image.Encode(SKEncodedImageFormat.Png, 100))
                        using (var ms = new MemoryStream())
                        {
                            // The encoded PNG is copied into a memory stream to obtain a plain
                            // byte array for the response.
                            data.SaveTo(ms);
                            ImagenQr = ms.ToArray();
                        }
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "El permiso fue generado con exito" } });
                        // The PNG bytes travel inside the response as an image message named
                        // QrVisita.png.
                        Answers.Add(new Return.Message { Image = new Return.Message._Image { FileName = "QrVisita.png", Content = ImagenQr } });
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Te gustaria generar otra visita?" } });
                        // After a successful permit the flow continues to status 10, which offers
                        // to create another.
                        Response_Api.Parameters = new Return.Options { Status = 10 };
                        Options.Add(new Return.Entry._List._Options { Value = "Si" });
                        Options.Add(new Return.Entry._List._Options { Value = "No" });
                        Response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = Options } };
                        Response_Api.Answers = Answers;
                        return Ok(Response_Api);
                    }
                    // Reached for any confirmation answer other than "Si": no permit is created,
                    // but the stored answers stay in place until a new run overwrites them.
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "De acuerdo, no se generara el permiso, te gustaria generar otro permiso?" } });
                    Response_Api.Parameters = new Return.Options { Status = 10 };
                    Options.Add(new Return.Entry._List._Options { Value = "Si" });
                    Options.Add(new Return.Entry._List._Options { Value = "No" });
                    Response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = Options } };
                    Response_Api.Answers = Answers;
                    return Ok(Response_Api);
                }
                else if (Body.Status == 10)
                {
                    // This branch repeats the status 0 logic: no address ends the flow, one goes
                    // to the type question, and several go to the street question. Unlike status
                    // 0, it sends no tutorial hint or helper.
                    if (Body.Text == "Si")
                    {
                        List<T_Domicilios_Residentes> Residentes = await db.T_Domicilios_Residentes.Where(u => u.Correo == Body.Username).ToListAsync();
                        if (Residentes.Count == 0)
                        {
                            Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Su usuario no esta asignado a ningun domicilio o no se ha registrado en la app, si esto es un error contacte a su administrador porfavor" } });
                            Response_Api.Answers = Answers;
                            Response_Api.Parameters = new Return.Options { Status = -1 };
                            return Ok(Response_Api);
                        }
                        else if (Residentes.Count == 1)
                        {
                            T_Domicilios Domicilio = await db.T_Domicilios.Where(u => u.ID == Residentes.FirstOrDefault().Domicilio_ID).FirstOrDefaultAsync();
                            T_Variables VariableDomicilio = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Residentes_Generar_Permiso_Temporal" && u.Name == "Domicilio" && u.User == Body.Username).FirstOrDefaultAsync();
                            if (VariableDomicilio == null)
                            {
                                VariableDomicilio = new T_Variables { Chat = Body.Chatusername, Flow = "Residentes_Generar_Permiso_Temporal", Name = "Domicilio", User = Body.Username, Number = Domicilio.ID };
                                db.T_Variables.Add(VariableDomicilio);
                            }
                            else
                            {
                                VariableDomicilio.Number = Domicilio.ID;
                            }
                            await db.SaveChangesAsync();
                            List<T_Tipos_Visitas> Tipos = await db.T_Tipos_Visitas.OrderBy(u => u.Nombre).ToListAsync();
                            foreach (T_Tipos_Visitas Tipo in Tipos.Where(u => u.Permiso == 0).ToList())
                            {
                                Options.Add(new Return.Entry._List._Options { Value = Tipo.Nombre, Text = Tipo.Nombre + " " + Tipo.Emoji });
                            }
                            Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Selecciona el tipo de visita que tendras" } });
                            Response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = Options } };
                            Response_Api.Answers = Answers;
                            Response_Api.Parameters = new Return.Options { Status = 3 };
                            return Ok(Response_Api);
                        }
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Selecciona la calle" } });
                        List<string> ListadoCalles = new List<string>();
                        foreach (var item in Residentes)
                        {
                            T_Domicilios Domicilio = await db.T_Domicilios.Where(u => u.ID == item.Domicilio_ID).FirstOrDefaultAsync();
                            ListadoCalles.Add(Domicilio.Calle);
                        }
                        foreach (var item in ListadoCalles.Distinct())
                        {
                            Options.Add(new Return.Entry._List._Options { Value = item });
                        }
                        Response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = Options } };
                        Response_Api.Answers = Answers;
                        Response_Api.Parameters = new Return.Options { Status = 1 };
                        return Ok(Response_Api);
                    }
                    // Declining to generate another permit ends the flow with status -1.
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Flujo terminado" } });
                    Response_Api.Parameters = new Return.Options { Status = -1 };
                    Response_Api.Answers = Answers;
                    return Ok(Response_Api);
                }
                // Reached for any status value not handled above, and ends the flow.
                Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Flujo terminado" } });
                Response_Api.Parameters = new Return.Options { Status = -1 };
                Response_Api.Answers = Answers;
                return Ok(Response_Api);
            }
            catch (Exception Ex)
            {
                // Any exception in any step ends up here. Its message is shown in the chat, the
                // flow ends with status -1, and values already saved by earlier steps remain
                // stored.
                Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Ocurrio un error en el flujo " + Ex.Message } });
                Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Flujo terminado" } });
                Response_Api.Parameters = new Return.Options { Status = -1 };
                Response_Api.Answers = Answers;
                return Ok(Response_Api);
            }            
        }
    }
}
