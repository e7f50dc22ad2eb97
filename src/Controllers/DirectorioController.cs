/*
 * Runs four step-by-step chat flows over a directory of categories and contacts: browsing
 * contacts, creating a category, creating a contact and deleting a contact. Each POST carries a
 * step number in Body.Status and the user's reply in Body.Text. The action answers with messages,
 * a question (a list of options or a free-text input) and the next step in Parameters.Status,
 * where -1 ends the flow. Answers given in earlier steps are kept between requests as T_Variables
 * rows keyed by chat, user, flow name and variable name. Later steps read those rows back instead
 * of relying on the request.
 */
using Fraccionamiento.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Fraccionamiento.Classes;
using System.Linq;
using System.Net;

namespace Fraccionamiento.Controllers
{
    /// <summary>
    /// Each public action is reached by POST at api/Directorio/{ActionName}, with the Message body
    /// bound from JSON.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class DirectorioController : ControllerBase
    {
        /// <summary>
        /// Shared by every action. Each step reads and writes T_Variables and the directory tables
        /// through it.
        /// </summary>
        private readonly DataDBContext db;
        /// <summary>
        /// The context arrives through constructor injection, so all queries in one request share
        /// it and its change tracking.
        /// </summary>
        public DirectorioController(DataDBContext context) { db = context; }

        /// <summary>
        /// Consultar walks a user from category to contact to contact details. Step 0 lists
        /// categories and step 1 stores the chosen category and lists its contacts. Step 2 shows
        /// one contact's details, and step 3 either restarts at the category list or ends. Every
        /// path returns HTTP 200, including errors, and the outcome is signalled only through
        /// Parameters.Status and the messages.
        /// </summary>
        [HttpPost("[action]")]

        public async Task<ActionResult> Consultar([FromBody] Message Body)
        {
            // Response_Api is filled in by whichever branch runs and is returned whole. Answers
            // and Options start empty on every request, so nothing carries over from an earlier
            // step except what was saved in T_Variables.
            Return Response_Api = new Return();
            List<Return.Message> Answers = new List<Return.Message>();
            List<Return.Entry._List._Options> Options = new List<Return.Entry._List._Options>();

            try
            {
                // Step 0 needs no earlier input. It only reads the categories, so it also works as
                // the entry point for a fresh flow.
                if (Body.Status == 0)
                {
                    // Sorting by Nombre gives a stable, alphabetical option list. With no
                    // categories the list is empty, and the question is sent with no options.
                    List<T_Directorio_Categorias> list = await db.T_Directorio_Categorias.OrderBy(u => u.Nombre).ToListAsync();
                    foreach (var item in list)
                    {
                        // Value carries the bare category name, which step 1 matches against
                        // Nombre, while Text adds the emoji for display. For example, Nombre
                        // "Farmacia" with Emoji "💊" gives Text "Farmacia 💊" and Value "Farmacia".
                        Options.Add(new Return.Entry._List._Options { Value = item.Nombre, Text = item.Nombre + " " + item.Emoji });
                    }
                    Response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = Options } };
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = $"Selecciona la categoria porfavor" } });
                    Response_Api.Answers = Answers;
                    // Status 1 tells the caller that the next reply belongs to the
                    // category-selection step below.
                    Response_Api.Parameters = new Return.Options { Status = 1 };
                    return Ok(Response_Api);
                }
                else if (Body.Status == 1)
                {
                    // A variable row is identified by four fields together: chat, user, flow name
                    // and variable name. The flow name "Directorio_Consultar" keeps this
                    // "Categoria" separate from the rows of the same name used by the create and
                    // delete flows.
                    T_Variables variable = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Categoria" && u.Flow == "Directorio_Consultar" && u.User == Body.Username).FirstOrDefaultAsync();
                    // The row is inserted on the first run and updated afterwards, so repeating
                    // the flow overwrites the earlier choice and never adds a second row for the
                    // same key.
                    if (variable == null)
                    {
                        db.T_Variables.Add(new T_Variables()
                        {
                            Flow = "Directorio_Consultar",
                            User = Body.Username,
                            Name = "Categoria",
                            Text = Body.Text,
                            Chat = Body.Chatusername

                        });
                    }
                    else
                    {
                        variable.Text = Body.Text;
                    }
                    // The choice is persisted before replying because step 2 reads the category
                    // from this row, not from its own request. The save happens even if the
                    // category lookup below then fails.
                    db.SaveChanges();

                    // The user's reply is matched against category names. This relies on the reply
                    // being one of the Values offered at step 0; with no match, Categoria is null
                    // and the catch block reports the resulting exception.
                    T_Directorio_Categorias Categoria = await db.T_Directorio_Categorias.Where(u => u.Nombre == Body.Text).FirstOrDefaultAsync();
                    // Every contact whose Categoria_Id equals the chosen category's ID is loaded,
                    // in database order, since no ordering is applied.
                    List<T_Directorio> list = await db.T_Directorio.Where(u => u.Categoria_Id == Categoria.ID).ToListAsync();

                    foreach (var item in list)
                    {
                        // Only Value is set, so the contact name is both what the user sees and
                        // what comes back as Body.Text in step 2.
                        Options.Add(new Return.Entry._List._Options { Value = item.Nombre });
                    }
                    Response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = Options } };
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = $"Selecciona el contacto para ver detalles" } });
                    Response_Api.Answers = Answers;
                    // Status 2 routes the next reply, a contact name, to the details step.
                    Response_Api.Parameters = new Return.Options { Status = 2 };
                    return Ok(Response_Api);
                }
                else if (Body.Status == 2)
                {
                    // The category is recovered from the row saved in step 1, because this
                    // request's Text holds the contact name, not the category.
                    T_Variables Variable = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Categoria" && u.Flow == "Directorio_Consultar" && u.User == Body.Username).FirstOrDefaultAsync();
                    T_Directorio_Categorias Categoria = await db.T_Directorio_Categorias.Where(u => u.Nombre == Variable.Text).FirstOrDefaultAsync();
                    // A contact is matched by both name and category ID. The same name in two
                    // categories therefore resolves to the one the user browsed, and duplicates
                    // within one category return whichever row comes first.
                    T_Directorio Contacto = await db.T_Directorio.Where(u => u.Nombre == Body.Text && u.Categoria_Id == Categoria.ID).FirstOrDefaultAsync();
                    var url_wsp = "";
                    // The WhatsApp line is added only when the field is not null, so contacts
                    // without a number show no link. Otherwise url_wsp stays empty and drops out
                    // of the message.
                    if (Contacto.Whatsapp != null)
                    {
                        // Builds a wa.me link with a prefilled greeting. The number is
                        // HTML-encoded both inside the href and as the visible link text.
                        url_wsp = $"📨 Whatsapp: <a href=\"https://wa.me/{WebUtility.HtmlEncode(Contacto.Whatsapp)}?text=Hola, mire tu contacto en Quanovan\">{WebUtility.HtmlEncode(Contacto.Whatsapp)}</a><br>";
                    }


                    // The message is HTML, using br tags and a tel: link. Every stored field is
                    // passed through WebUtility.HtmlEncode, so characters such as < or & in
                    // contact data display as text rather than markup.
                    string Mensaje = $"Estos son los datos del contacto<br><br>🏥 Nombre: {WebUtility.HtmlEncode(Contacto.Nombre)}<br>💊 Categoría: {WebUtility.HtmlEncode(Categoria.Nombre)} {WebUtility.HtmlEncode(Categoria.Emoji)}<br>🏠 Direccion: {WebUtility.HtmlEncode(Contacto.Domicilio)}<br>📞 Número: <a href=\"tel:{WebUtility.HtmlEncode(Contacto.Numero)}\">{WebUtility.HtmlEncode(Contacto.Numero)}</a><br>{url_wsp}🕒 Horario: {WebUtility.HtmlEncode(Contacto.Horario)}<br>🚚 Servicio a domicilio: {WebUtility.HtmlEncode(Contacto.Domicilios)}";


                    // These two fixed options feed step 3, which compares the reply with "Si".
                    Options.Add(new Return.Entry._List._Options { Value = "Si" });
                    Options.Add(new Return.Entry._List._Options { Value = "No" });
                    Response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = Options } };
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = Mensaje + "<br><br>" + "Te gustaria consultar otro contacto?" } });
                    Response_Api.Answers = Answers;
                    // Status 3 routes the yes/no reply to the branch that either restarts or ends.
                    Response_Api.Parameters = new Return.Options { Status = 3 };
                    return Ok(Response_Api);
                }
                else if (Body.Status == 3)
                {
                    // The comparison is exact and case-sensitive. Any reply other than "Si",
                    // including "si", ends the flow.
                    if (Body.Text == "Si")
                    {
                        // This repeats step 0 in full and returns Status 1, so a second lookup
                        // starts again at category selection.
                        List<T_Directorio_Categorias> list = await db.T_Directorio_Categorias.OrderBy(u => u.Nombre).ToListAsync();
                        foreach (var item in list)
                        {
                            Options.Add(new Return.Entry._List._Options { Value = item.Nombre, Text = item.Nombre + " " + item.Emoji });
                        }
                        Response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = Options } };
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = $"Selecciona la categoria porfavor" } });
                        Response_Api.Answers = Answers;
                        Response_Api.Parameters = new Return.Options { Status = 1 };
                        return Ok(Response_Api);
                    }
                    else
                    {
                        // Status -1 marks the flow as finished. No Question is set, so no options
                        // or input are offered.
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = $"Flujo terminado" } });
                        Response_Api.Parameters = new Return.Options { Status = -1 };
                        Response_Api.Answers = Answers;
                        return Ok(Response_Api);
                    }

                }
                else
                {
                    // Any step number not handled above, including -1 sent back after the flow
                    // ended, gets the same closing reply.
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = $"Flujo terminado" } });
                    Response_Api.Parameters = new Return.Options { Status = -1 };
                    Response_Api.Answers = Answers;
                    return Ok(Response_Api);
                }
            }
            catch (Exception err)
            {
                // Any exception from the steps above, such as a failed lookup or a database error,
                // becomes two chat messages and Status -1. The exception message text is included
                // in what the user sees.
                Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = $"Ocurrio un error en el flujo " + err.Message } });
                Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = $"Flujo terminado" } });
                Response_Api.Parameters = new Return.Options { Status = -1 };
                Response_Api.Answers = Answers;
                return Ok(Response_Api);
            }
        }

        /// <summary>
        /// CrearCategoria collects a category name and an emoji over two steps, asks for
        /// confirmation, and inserts the category unless one with that name already exists. Step 4
        /// lets the user loop back to step 1 for another category. The flow name
        /// "Directorio_Crear_Categoria" scopes its variables.
        /// </summary>
        [HttpPost("[action]")]

        public async Task<ActionResult> CrearCategoria([FromBody] Message Body)
        {
            Return Response_Api = new Return();
            List<Return.Message> Answers = new List<Return.Message>();


            try
            {
                // Step 0 writes nothing to the database; it only asks for the name.
                if (Body.Status == 0)
                {
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = $"Cual es el nombre de la categoria?" } });
                    // The question is a free-text input rather than a list, with the placeholder
                    // shown as a hint.
                    Response_Api.Question = new Return.Entry { Input = new Return.Entry._Input { Text = new Return.Entry._Input._Text { Placeholder = "Ejemplo Ferreteria" } } };
                    Response_Api.Answers = Answers;
                    Response_Api.Parameters = new Return.Options { Status = 1 };
                    return Ok(Response_Api);
                }
                else if (Body.Status == 1)
                {
                    // The name given in reply to step 0 is stored as this flow's "Categoria"
                    // variable, using the same insert-or-update pattern as the other flows.
                    T_Variables variable = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Categoria" && u.Flow == "Directorio_Crear_Categoria" && u.User == Body.Username).FirstOrDefaultAsync();
                    if (variable == null)
                    {
                        db.T_Variables.Add(new T_Variables()
                        {
                            Flow = "Directorio_Crear_Categoria",
                            User = Body.Username,
                            Name = "Categoria",
                            Text = Body.Text,
                            Chat = Body.Chatusername

                        });
                    }
                    else
                    {
                        variable.Text = Body.Text;
                    }
                    // The name must be saved before replying, because step 2 needs it for the
                    // confirmation message and step 3 for the insert.
                    db.SaveChanges();
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = $"Cual es el emoji para asignar a la categoria?" } });
                    Response_Api.Question = new Return.Entry { Input = new Return.Entry._Input { Text = new Return.Entry._Input._Text { Placeholder = "Ejemplo 👨‍⚕️" } } };
                    Response_Api.Answers = Answers;
                    Response_Api.Parameters = new Return.Options { Status = 2 };
                    return Ok(Response_Api);
                }
                else if (Body.Status == 2)
                {
                    // The name saved in step 1 is read back here only for the confirmation text.
                    T_Variables VariableCategoria = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Categoria" && u.Flow == "Directorio_Crear_Categoria" && u.User == Body.Username).FirstOrDefaultAsync();
                    T_Variables variable = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Emoji" && u.Flow == "Directorio_Crear_Categoria" && u.User == Body.Username).FirstOrDefaultAsync();
                    // The emoji goes into the Generic byte field as UTF-8 rather than into Text.
                    // Step 3 decodes it with the same encoding, so multi-byte emoji come back
                    // unchanged.
                    if (variable == null)
                    {
                        db.T_Variables.Add(new T_Variables()
                        {
                            Flow = "Directorio_Crear_Categoria",
                            User = Body.Username,
                            Name = "Emoji",
                            Generic = System.Text.Encoding.UTF8.GetBytes(Body.Text),
                            Chat = Body.Chatusername

                        });
                    }
                    else
                    {
                        // On a repeat run the stored bytes are replaced, so the latest emoji wins.
                        variable.Generic = System.Text.Encoding.UTF8.GetBytes(Body.Text);
                    }
                    // This save must precede step 3, which reads the emoji back from the database.
                    db.SaveChanges();
                    // The emoji is taken from this request's Text, which matches what was just
                    // saved, so no second read is needed. Both values are HTML-encoded before
                    // going into the HTML message.
                    string Mensaje = $"Se registrara una nueva categoria bajo el nombre {WebUtility.HtmlEncode(VariableCategoria.Text)} y el emoji {WebUtility.HtmlEncode(Body.Text)}<br><br>Esta seguro de realizar el registro?";
                    List<Return.Entry._List._Options> Options = new List<Return.Entry._List._Options>
                    {
                        new Return.Entry._List._Options { Value = "Si" },
                        new Return.Entry._List._Options { Value = "No" }
                    };
                    // The Si/No options drive step 3.
                    Response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = Options } };
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = Mensaje } });
                    Response_Api.Answers = Answers;
                    // Status 3 routes the confirmation to the step that inserts the category.
                    Response_Api.Parameters = new Return.Options { Status = 3 };
                    return Ok(Response_Api);
                }
                else if (Body.Status == 3)
                {
                    // Only an exact "Si" reply registers the category; any other reply goes to the
                    // "try again?" prompt.
                    if (Body.Text == "Si")
                    {
                        // Both variables are read fresh from the database, since this request
                        // carries only the confirmation word.
                        T_Variables VariableCategoria = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Categoria" && u.Flow == "Directorio_Crear_Categoria" && u.User == Body.Username).FirstOrDefaultAsync();
                        T_Variables Variable = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Emoji" && u.Flow == "Directorio_Crear_Categoria" && u.User == Body.Username).FirstOrDefaultAsync();
                        // The duplicate check compares category names for equality, so creating
                        // the same name twice is refused here rather than adding a second
                        // category.
                        var existe = await db.T_Directorio_Categorias.Where(u => u.Nombre == VariableCategoria.Text).FirstOrDefaultAsync();
                        // When the name already exists nothing is written. The user is offered
                        // another attempt through step 4, the same step used after a successful
                        // insert.
                        if (existe != null)
                        {
                            List<Return.Entry._List._Options> OpcionesSiNo = new List<Return.Entry._List._Options>
                            {
                                new Return.Entry._List._Options { Value = "Si" },
                                new Return.Entry._List._Options { Value = "No" }
                            };
                            Response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = OpcionesSiNo } };
                            Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = $"La categoria ya existe, le gustaria intentar registrar otra categoria?" } });
                            Response_Api.Answers = Answers;
                            Response_Api.Parameters = new Return.Options { Status = 4 };
                            return Ok(Response_Api);
                        }


                        // The new category is built from the stored name and from the emoji bytes
                        // decoded back to a string. It relies on step 2 having saved the "Emoji"
                        // row.
                        T_Directorio_Categorias Categoria = new T_Directorio_Categorias()
                        {
                            Nombre = VariableCategoria.Text,
                            Emoji = System.Text.Encoding.UTF8.GetString(Variable.Generic)
                            
                        };
                        db.T_Directorio_Categorias.Add(Categoria);
                        // The insert is committed before the success message is built, so a
                        // database failure goes to the catch block instead of reporting success.
                        await db.SaveChangesAsync();

                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = $"✅La nueva categoria fue registrada correctamente✅, le gustaria registrar otra categoria?" } });

                        List<Return.Entry._List._Options> Options = new List<Return.Entry._List._Options>
                        {
                            new Return.Entry._List._Options { Value = "Si" },
                            new Return.Entry._List._Options { Value = "No" }
                        };
                        Response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = Options } };
                        Response_Api.Answers = Answers;
                        // Every outcome of step 3 leads to Status 4, where the user chooses
                        // whether to start again.
                        Response_Api.Parameters = new Return.Options { Status = 4 };
                        return Ok(Response_Api);
                    }
                    else
                    {
                        // A reply other than "Si" skips the insert but still offers another
                        // attempt, unlike the browse flow, which ends on "No".
                        List<Return.Entry._List._Options> Options = new List<Return.Entry._List._Options>
                        {
                            new Return.Entry._List._Options { Value = "Si" },
                            new Return.Entry._List._Options { Value = "No" }
                        };
                        Response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = Options } };
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = $"Le gustaria intentar registrar otra categoria?" } });
                        Response_Api.Answers = Answers;
                        Response_Api.Parameters = new Return.Options { Status = 4 };
                        return Ok(Response_Api);
                    }
                }
                else if (Body.Status == 4)
                {
                    // "Si" sends the user back to the name prompt with Status 1. The saved
                    // variables are overwritten as the new answers arrive.
                    if (Body.Text == "Si")
                    {

                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = $"Cual es el nombre de la categoria?" } });
                        Response_Api.Question = new Return.Entry { Input = new Return.Entry._Input { Text = new Return.Entry._Input._Text { Placeholder = "Ejemplo Ferreteria" } } };
                        Response_Api.Answers = Answers;
                        // Step 0 is skipped on the loop because its only job was this same prompt.
                        Response_Api.Parameters = new Return.Options { Status = 1 };
                        return Ok(Response_Api);
                    }
                    else
                    {
                        // Any other reply ends the flow with Status -1.
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = $"Flujo terminado" } });
                        Response_Api.Parameters = new Return.Options { Status = -1 };
                        Response_Api.Answers = Answers;
                        return Ok(Response_Api);
                    }
                }
                else
                {
                    // Unknown step numbers end the flow the same way as in Consultar.
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = $"Flujo terminado" } });
                    Response_Api.Parameters = new Return.Options { Status = -1 };
                    Response_Api.Answers = Answers;
                    return Ok(Response_Api);
                }
            }
            catch (Exception err)
            {
                // The error handling matches Consultar: the error text plus a closing message,
                // with Status -1 and HTTP 200.
                Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = $"Ocurrio un error en el flujo " + err.Message } });
                Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = $"Flujo terminado" } });
                Response_Api.Parameters = new Return.Options { Status = -1 };
                Response_Api.Answers = Answers;
                return Ok(Response_Api);
            }
        }

        /// <summary>
        /// CrearContacto collects seven answers, one per step from 1 to 7: category, name, phone,
        /// WhatsApp, schedule, address and whether the contact delivers. Each answer is saved as a
        /// "Directorio_Crear_Contacto" variable. Step 7 shows a summary, step 8 inserts the contact
        /// on "Si", and step 9 either loops back to category selection or ends. Each step saves
        /// before replying because later steps read earlier answers only from T_Variables.
        /// </summary>
        [HttpPost("[action]")]

        public async Task<ActionResult> CrearContacto([FromBody] Message Body)
        {
            Return Response_Api = new Return();
            List<Return.Message> Answers = new List<Return.Message>();
            List<Return.Entry._List._Options> Options = new List<Return.Entry._List._Options>();

            try
            {
                // Step 0 offers the categories sorted by name, as in Consultar, so the reply is a
                // category name that step 8 can resolve to an ID.
                if (Body.Status == 0)
                {
                    List<T_Directorio_Categorias> list = await db.T_Directorio_Categorias.OrderBy(u => u.Nombre).ToListAsync();
                    foreach (var item in list)
                    {
                        // Text adds the emoji for display, while Value holds the bare name that
                        // gets stored and later matched.
                        Options.Add(new Return.Entry._List._Options { Text = item.Nombre + " " + item.Emoji, Value = item.Nombre });
                    }
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = $"Cual es el la categoria del contacto?" } });
                    Response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = Options } };
                    Response_Api.Answers = Answers;
                    Response_Api.Parameters = new Return.Options { Status = 1 };
                    return Ok(Response_Api);
                }
                else if (Body.Status == 1)
                {
                    // The chosen category name is stored as text only; it is resolved to an ID at
                    // insert time in step 8.
                    T_Variables variable = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Categoria" && u.Flow == "Directorio_Crear_Contacto" && u.User == Body.Username).FirstOrDefaultAsync();
                    if (variable == null)
                    {
                        db.T_Variables.Add(new T_Variables()
                        {
                            Flow = "Directorio_Crear_Contacto",
                            User = Body.Username,
                            Name = "Categoria",
                            Text = Body.Text,
                            Chat = Body.Chatusername

                        });
                    }
                    else
                    {
                        variable.Text = Body.Text;
                    }
                    db.SaveChanges();
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = $"Cual es el nombre del contacto?" } });
                    // From here the answers are free text. The placeholder is only a hint, and the
                    // input is stored unvalidated.
                    Response_Api.Question = new Return.Entry { Input = new Return.Entry._Input { Text = new Return.Entry._Input._Text { Placeholder = "Ejemplo Ferreteria Robles" } } };
                    Response_Api.Answers = Answers;
                    Response_Api.Parameters = new Return.Options { Status = 2 };
                    return Ok(Response_Api);
                }
                else if (Body.Status == 2)
                {
                    // The reply to "name?" is saved under "Nombre". Each step stores the answer to
                    // the question asked one step earlier, so the variable name always lags the
                    // prompt by one step.
                    T_Variables variable = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Nombre" && u.Flow == "Directorio_Crear_Contacto" && u.User == Body.Username).FirstOrDefaultAsync();
                    if (variable == null)
                    {
                        db.T_Variables.Add(new T_Variables()
                        {
                            Flow = "Directorio_Crear_Contacto",
                            User = Body.Username,
                            Name = "Nombre",
                            Text = Body.Text,
                            Chat = Body.Chatusername

                        });
                    }
                    else
                    {
                        variable.Text = Body.Text;
                    }
                    db.SaveChanges();
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = $"Cual es el numero de telefono del contacto?" } });
                    // The phone number is accepted as free text; any format the user types is
                    // stored as-is.
                    Response_Api.Question = new Return.Entry { Input = new Return.Entry._Input { Text = new Return.Entry._Input._Text { Placeholder = "Ejemplo 33XXXXXXXX" } } };
                    Response_Api.Answers = Answers;
                    Response_Api.Parameters = new Return.Options { Status = 3 };
                    return Ok(Response_Api);
                }
                else if (Body.Status == 3)
                {
                    // The reply to the phone question is saved under "Numero" before asking for
                    // WhatsApp.
                    T_Variables variable = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Numero" && u.Flow == "Directorio_Crear_Contacto" && u.User == Body.Username).FirstOrDefaultAsync();
                    if (variable == null)
                    {
                        db.T_Variables.Add(new T_Variables()
                        {
                            Flow = "Directorio_Crear_Contacto",
                            User = Body.Username,
                            Name = "Numero",
                            Text = Body.Text,
                            Chat = Body.Chatusername

                        });
                    }
                    else
                    {
                        variable.Text = Body.Text;
                    }
                    db.SaveChanges();
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = $"Cual es el numero de whatsapp?" } });
                    Response_Api.Question = new Return.Entry { Input = new Return.Entry._Input { Text = new Return.Entry._Input._Text { Placeholder = "Ejemplo 33XXXXXXXX" } } };
                    Response_Api.Answers = Answers;
                    Response_Api.Parameters = new Return.Options { Status = 4 };
                    return Ok(Response_Api);
                }
                else if (Body.Status == 4)
                {
                    // Saves the WhatsApp answer. It is always saved as text, so the null check in
                    // Consultar's details step only skips the link when this row's Text is null.
                    T_Variables variable = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Whatsapp" && u.Flow == "Directorio_Crear_Contacto" && u.User == Body.Username).FirstOrDefaultAsync();
                    if (variable == null)
                    {
                        db.T_Variables.Add(new T_Variables()
                        {
                            Flow = "Directorio_Crear_Contacto",
                            User = Body.Username,
                            Name = "Whatsapp",
                            Text = Body.Text,
                            Chat = Body.Chatusername

                        });
                    }
                    else
                    {
                        variable.Text = Body.Text;
                    }
                    db.SaveChanges();
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = $"Cual es el horario?" } });
                    Response_Api.Question = new Return.Entry { Input = new Return.Entry._Input { Text = new Return.Entry._Input._Text { Placeholder = "Ejemplo Todos los dias de 4:00 PM a 7:00 PM" } } };
                    Response_Api.Answers = Answers;
                    Response_Api.Parameters = new Return.Options { Status = 5 };
                    return Ok(Response_Api);
                }
                else if (Body.Status == 5)
                {
                    // Saves the schedule answer, then asks for the address.
                    T_Variables variable = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Horario" && u.Flow == "Directorio_Crear_Contacto" && u.User == Body.Username).FirstOrDefaultAsync();
                    if (variable == null)
                    {
                        db.T_Variables.Add(new T_Variables()
                        {
                            Flow = "Directorio_Crear_Contacto",
                            User = Body.Username,
                            Name = "Horario",
                            Text = Body.Text,
                            Chat = Body.Chatusername


                        });
                    }
                    else
                    {
                        variable.Text = Body.Text;
                    }
                    db.SaveChanges();
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = $"Cual es el domicilio?" } });
                    Response_Api.Question = new Return.Entry { Input = new Return.Entry._Input { Text = new Return.Entry._Input._Text { Placeholder = "Ejemplo Av Luis samuel #59 local 7" } } };
                    Response_Api.Answers = Answers;
                    Response_Api.Parameters = new Return.Options { Status = 6 };
                    return Ok(Response_Api);
                }
                else if (Body.Status == 6)
                {
                    // Saves the address under "Domicilio"; the delivery answer is kept separately
                    // under "Reparte".
                    T_Variables variable = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Domicilio" && u.Flow == "Directorio_Crear_Contacto" && u.User == Body.Username).FirstOrDefaultAsync();
                    if (variable == null)
                    {
                        db.T_Variables.Add(new T_Variables()
                        {
                            Flow = "Directorio_Crear_Contacto",
                            User = Body.Username,
                            Name = "Domicilio",
                            Text = Body.Text,
                            Chat = Body.Chatusername

                        });
                    }
                    else
                    {
                        variable.Text = Body.Text;
                    }
                    db.SaveChanges();
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = $"tiene servicio a domicilio?" } });
                    // The delivery question is answered from a fixed Si/No list, so "Reparte"
                    // holds one of those two values when the client replies with an offered
                    // option.
                    Response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = new List<Return.Entry._List._Options>() { new Return.Entry._List._Options { Value = "Si" }, new Return.Entry._List._Options { Value = "No" } } } };
                    Response_Api.Answers = Answers;
                    Response_Api.Parameters = new Return.Options { Status = 7 };
                    return Ok(Response_Api);
                }
                else if (Body.Status == 7)
                {
                    // Saves the delivery answer before the summary, so step 8 can read all seven
                    // values from T_Variables.
                    T_Variables variable = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Reparte" && u.Flow == "Directorio_Crear_Contacto" && u.User == Body.Username).FirstOrDefaultAsync();
                    if (variable == null)
                    {
                        db.T_Variables.Add(new T_Variables()
                        {
                            Flow = "Directorio_Crear_Contacto",
                            User = Body.Username,
                            Name = "Reparte",
                            Text = Body.Text,
                            Chat = Body.Chatusername

                        });
                    }
                    else
                    {
                        variable.Text = Body.Text;
                    }
                    db.SaveChanges();



                    // All earlier answers are read back for the summary. Each read expects its row
                    // to exist, so skipping steps by sending a later Status leads into the catch
                    // block.
                    var Categoria = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Categoria" && u.Flow == "Directorio_Crear_Contacto" && u.User == Body.Username).FirstOrDefaultAsync();
                    var Nombre = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Nombre" && u.Flow == "Directorio_Crear_Contacto" && u.User == Body.Username).FirstOrDefaultAsync();
                    var Numero = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Numero" && u.Flow == "Directorio_Crear_Contacto" && u.User == Body.Username).FirstOrDefaultAsync();
                    var Whatsapp = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Whatsapp" && u.Flow == "Directorio_Crear_Contacto" && u.User == Body.Username).FirstOrDefaultAsync();
                    var Horario = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Horario" && u.Flow == "Directorio_Crear_Contacto" && u.User == Body.Username).FirstOrDefaultAsync();
                    var Domicilio = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Domicilio" && u.Flow == "Directorio_Crear_Contacto" && u.User == Body.Username).FirstOrDefaultAsync();

                    Options.Add(new Return.Entry._List._Options { Value = "Si" });
                    Options.Add(new Return.Entry._List._Options { Value = "No" });
                    Response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = Options } };
                    // The summary is HTML with every value encoded. The delivery answer is shown
                    // from this request's Text, which equals what was just saved as "Reparte".
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = $"Los datos del registro son los siguientes<br><br>📚 Categoria: {WebUtility.HtmlEncode(Categoria.Text)}<br>🏷️ Nombre: {WebUtility.HtmlEncode(Nombre.Text)}<br>📱 Numero: {WebUtility.HtmlEncode(Numero.Text)}<br>📧 Whatsapp: {WebUtility.HtmlEncode(Whatsapp.Text)}<br>🕣 Horario: {WebUtility.HtmlEncode(Horario.Text)}<br>🏪 Domicilio: {WebUtility.HtmlEncode(Domicilio.Text)}<br>🛵 Domicilios: {WebUtility.HtmlEncode(Body.Text)}<br><br>⚠️Te gustaria registrar el nuevo contacto?⚠️" } });
                    Response_Api.Answers = Answers;
                    // Status 8 routes the confirmation to the insert step.
                    Response_Api.Parameters = new Return.Options { Status = 8 };
                    return Ok(Response_Api);
                }
                else if (Body.Status == 8)
                {
                    // Only an exact "Si" inserts; any other reply skips the insert and still
                    // offers another registration.
                    if (Body.Text == "Si")
                    {
                        var CategoriaVariable = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Categoria" && u.Flow == "Directorio_Crear_Contacto" && u.User == Body.Username).FirstOrDefaultAsync();
                        // The stored category name is turned into the category's ID here. If the
                        // category was renamed or removed since step 1, the lookup returns null
                        // and the catch block reports the error.
                        var Categoria = await db.T_Directorio_Categorias.Where(u => u.Nombre == CategoriaVariable.Text).FirstOrDefaultAsync();
                        var Nombre = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Nombre" && u.Flow == "Directorio_Crear_Contacto" && u.User == Body.Username).FirstOrDefaultAsync();
                        var Numero = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Numero" && u.Flow == "Directorio_Crear_Contacto" && u.User == Body.Username).FirstOrDefaultAsync();
                        var Whatsapp = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Whatsapp" && u.Flow == "Directorio_Crear_Contacto" && u.User == Body.Username).FirstOrDefaultAsync();
                        var Horario = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Horario" && u.Flow == "Directorio_Crear_Contacto" && u.User == Body.Username).FirstOrDefaultAsync();
                        var Domicilio = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Domicilio" && u.Flow == "Directorio_Crear_Contacto" && u.User == Body.Username).FirstOrDefaultAsync();
                        var Reparte = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Reparte" && u.Flow == "Directorio_Crear_Contacto" && u.User == Body.Username).FirstOrDefaultAsync();

                        // Each directory field is filled from its matching variable. Note the
                        // pairing: Domicilio gets the address and Domicilios gets the delivery
                        // answer stored as "Reparte".
                        T_Directorio Registro = new T_Directorio()
                        {
                            Categoria_Id = Categoria.ID,
                            Domicilio = Domicilio.Text,
                            Domicilios = Reparte.Text,
                            Horario = Horario.Text,
                            Nombre = Nombre.Text,
                            Numero = Numero.Text,
                            Whatsapp = Whatsapp.Text
                        };
                        db.T_Directorio.Add(Registro);
                        // The insert is committed before the success message, so a failed save is
                        // reported through the catch block instead.
                        await db.SaveChangesAsync();


                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = $"✅El nuevo contacto fue registrada correctamente✅, le gustaria registrar otro contacto?" } });

                        Options.Add(new Return.Entry._List._Options { Value = "Si" });
                        Options.Add(new Return.Entry._List._Options { Value = "No" });
                        Response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = Options } };

                        Response_Api.Answers = Answers;
                        // Both branches of step 8 lead to Status 9, the "register another?"
                        // choice.
                        Response_Api.Parameters = new Return.Options { Status = 9 };
                        return Ok(Response_Api);
                    }
                    else
                    {
                        // Declining the insert leaves the stored variables in place. Nothing in
                        // this controller deletes them, and a new run overwrites them one step at
                        // a time.
                        Options.Add(new Return.Entry._List._Options { Value = "Si" });
                        Options.Add(new Return.Entry._List._Options { Value = "No" });
                        Response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = Options } };
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = $"De acuerdo, no se registara, le gustaria registrar otro contacto?" } });
                        Response_Api.Answers = Answers;
                        Response_Api.Parameters = new Return.Options { Status = 9 };
                        return Ok(Response_Api);

                    }

                }
                else if (Body.Status == 9)
                {
                    // "Si" rebuilds the category list exactly as step 0 does and returns Status 1,
                    // restarting collection from the category.
                    if (Body.Text == "Si")
                    {

                        List<T_Directorio_Categorias> list = await db.T_Directorio_Categorias.OrderBy(u => u.Nombre).ToListAsync();
                        foreach (var item in list)
                        {
                            Options.Add(new Return.Entry._List._Options { Text = item.Nombre + " " + item.Emoji, Value = item.Nombre });
                        }
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = $"Cual es el la categoria del contacto?" } });
                        Response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = Options } };
                        Response_Api.Answers = Answers;
                        Response_Api.Parameters = new Return.Options { Status = 1 };
                        return Ok(Response_Api);
                    }
                    else
                    {
                        // Any reply other than "Si" ends the flow.
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = $"Flujo terminado" } });
                        Response_Api.Parameters = new Return.Options { Status = -1 };
                        Response_Api.Answers = Answers;
                        return Ok(Response_Api);
                    }
                }
                else
                {
                    // Unknown step numbers end the flow with the standard closing reply.
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = $"Flujo terminado" } });
                    Response_Api.Parameters = new Return.Options { Status = -1 };
                    Response_Api.Answers = Answers;
                    return Ok(Response_Api);
                }
            }
            catch (Exception err)
            {
                // The error handling is the same as in the other flows: the error text plus a
                // closing message, with Status -1.
                Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = $"Ocurrio un error en el flujo " + err.Message } });
                Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = $"Flujo terminado" } });
                Response_Api.Parameters = new Return.Options { Status = -1 };
                Response_Api.Answers = Answers;
                return Ok(Response_Api);
            }
        }

        /// <summary>
        /// EliminarContacto chooses a category, then a contact in it, asks for confirmation and
        /// removes that contact. Step 4 allows another deletion or ends the flow. The category and
        /// contact names are kept as "Directorio_Eliminar_Contacto" variables, because the final
        /// delete in step 3 receives only "Si" or "No".
        /// </summary>
        [HttpPost("[action]")]

        public async Task<ActionResult> EliminarContacto([FromBody] Message Body)
        {
            Return Response_Api = new Return();
            List<Return.Message> Answers = new List<Return.Message>();
            List<Return.Entry._List._Options> Options = new List<Return.Entry._List._Options>();

            try
            {
                // Step 0 lists the categories by name, with the same Value/Text split as the other
                // flows.
                if (Body.Status == 0)
                {
                    List<T_Directorio_Categorias> list = await db.T_Directorio_Categorias.OrderBy(u => u.Nombre).ToListAsync();
                    foreach (var item in list)
                    {
                        Options.Add(new Return.Entry._List._Options { Text = item.Nombre + " " + item.Emoji, Value = item.Nombre });
                    }
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = $"Cual es el la categoria del contacto?" } });
                    Response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = Options } };
                    Response_Api.Answers = Answers;
                    Response_Api.Parameters = new Return.Options { Status = 1 };
                    return Ok(Response_Api);
                }
                else if (Body.Status == 1)
                {
                    // The category row is looked up before the variable is saved, but the saved
                    // value is the raw reply either way, even when no category matches.
                    T_Directorio_Categorias Categoria = await db.T_Directorio_Categorias.Where(u => u.Nombre == Body.Text).FirstOrDefaultAsync();
                    // Stores the chosen category under this flow's own key, so it cannot interfere
                    // with a browse or create flow running in the same chat.
                    T_Variables variable = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Categoria" && u.Flow == "Directorio_Eliminar_Contacto" && u.User == Body.Username).FirstOrDefaultAsync();

                    if (variable == null)
                    {
                        db.T_Variables.Add(new T_Variables()
                        {
                            Flow = "Directorio_Eliminar_Contacto",
                            User = Body.Username,
                            Name = "Categoria",
                            Text = Body.Text,
                            Chat = Body.Chatusername

                        });
                    }
                    else
                    {
                        variable.Text = Body.Text;
                    }
                    db.SaveChanges();
                    // Uses the category found above. If the reply matched no category, Categoria
                    // is null here and the catch block ends the flow after the variable was
                    // already saved.
                    List<T_Directorio> list = await db.T_Directorio.Where(u => u.Categoria_Id == Categoria.ID).ToListAsync();

                    foreach (var item in list)
                    {
                        Options.Add(new Return.Entry._List._Options { Value = item.Nombre });
                    }


                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = $"Cual es el contacto que busca eliminar?" } });
                    Response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = Options } };
                    Response_Api.Answers = Answers;
                    Response_Api.Parameters = new Return.Options { Status = 2 };
                    return Ok(Response_Api);
                }
                else if (Body.Status == 2)
                {
                    // The category comes from the saved variable, because this request's Text is
                    // the contact name.
                    T_Variables CategoriaVariable = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Categoria" && u.Flow == "Directorio_Eliminar_Contacto" && u.User == Body.Username).FirstOrDefaultAsync();
                    T_Directorio_Categorias Categoria = await db.T_Directorio_Categorias.Where(u => u.Nombre == CategoriaVariable.Text).FirstOrDefaultAsync();
                    // The contact is loaded only to show its stored name in the confirmation
                    // prompt.
                    T_Directorio Contacto = await db.T_Directorio.Where(u => u.Categoria_Id == Categoria.ID && u.Nombre == Body.Text).FirstOrDefaultAsync();

                    // The selected contact's name is saved so that step 3 can find the same row
                    // again from only a yes/no reply.
                    T_Variables variable = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Contacto" && u.Flow == "Directorio_Eliminar_Contacto" && u.User == Body.Username).FirstOrDefaultAsync();
                    if (variable == null)
                    {
                        db.T_Variables.Add(new T_Variables()
                        {
                            Flow = "Directorio_Eliminar_Contacto",
                            User = Body.Username,
                            Name = "Contacto",
                            Text = Body.Text,
                            Chat = Body.Chatusername

                        });
                    }
                    else
                    {
                        variable.Text = Body.Text;
                    }
                    // The save must complete before replying, since step 3 reads the "Contacto"
                    // variable from the database.
                    db.SaveChanges();

                    // The contact name is HTML-encoded into the warning. A reply naming no contact
                    // in this category leaves Contacto null, and the exception is handled by the
                    // catch block.
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = $"⚠️Esta seguro de eliminar el contacto {WebUtility.HtmlEncode(Contacto.Nombre)}?⚠️" } });
                    Response_Api.Question = new Return.Entry
                    {
                        List = new Return.Entry._List
                        {
                            Options = new List<Return.Entry._List._Options>()
                            {
                            new Return.Entry._List._Options{ Value = "Si"},
                            new Return.Entry._List._Options{ Value = "No"},
                            }
                        }
                    };
                    Response_Api.Answers = Answers;
                    Response_Api.Parameters = new Return.Options { Status = 3 };
                    return Ok(Response_Api);
                }
                else if (Body.Status == 3)
                {
                    // Only an exact "Si" deletes; any other reply keeps the contact and still
                    // offers another deletion.
                    if (Body.Text == "Si")
                    {
                        T_Variables CategoriaVariable = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Categoria" && u.Flow == "Directorio_Eliminar_Contacto" && u.User == Body.Username).FirstOrDefaultAsync();
                        T_Variables ContactoVariable = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Contacto" && u.Flow == "Directorio_Eliminar_Contacto" && u.User == Body.Username).FirstOrDefaultAsync();
                        T_Directorio_Categorias Categoria = await db.T_Directorio_Categorias.Where(u => u.Nombre == CategoriaVariable.Text).FirstOrDefaultAsync();

                        // The contact is resolved again by category ID and name from the two saved
                        // variables. With duplicate names in one category, the first match is the
                        // one removed.
                        T_Directorio Contacto = await db.T_Directorio.Where(u => u.Categoria_Id == Categoria.ID && u.Nombre == ContactoVariable.Text).FirstOrDefaultAsync();

                        // Remove marks the tracked entity for deletion, and SaveChangesAsync
                        // issues the delete. The success message is added only after that save
                        // returns.
                        db.T_Directorio.Remove(Contacto);
                        await db.SaveChangesAsync();

                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = $"✅El contacto se ha eliminado correctamente✅, le gustaria eliminar otro contacto?" } });
                        Response_Api.Question = new Return.Entry
                        {
                            List = new Return.Entry._List
                            {
                                Options = new List<Return.Entry._List._Options>()
                                {
                                    new Return.Entry._List._Options{ Value = "Si"},
                                    new Return.Entry._List._Options{ Value = "No"},
                                }
                            }
                        };
                        Response_Api.Answers = Answers;
                        Response_Api.Parameters = new Return.Options { Status = 4 };
                        return Ok(Response_Api);
                    }
                    else
                    {
                        // Declining leads to the same Status 4 choice as a completed deletion.
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Se acuerdo, no se eliminara el contacto, le gustaria eliminar otro contacto?" } });
                        Response_Api.Question = new Return.Entry
                        {
                            List = new Return.Entry._List
                            {
                                Options = new List<Return.Entry._List._Options>()
                                {
                                    new Return.Entry._List._Options{ Value = "Si"},
                                    new Return.Entry._List._Options{ Value = "No"},
                                }
                            }
                        };
                        Response_Api.Answers = Answers;
                        Response_Api.Parameters = new Return.Options { Status = 4 };
                        return Ok(Response_Api);
                    }
                }
            
                else if (Body.Status == 4)
                {
                    // "Si" repeats step 0 and returns Status 1, so the next deletion starts from
                    // category selection and overwrites the saved variables.
                    if (Body.Text == "Si")
                    {
                        List<T_Directorio_Categorias> list = await db.T_Directorio_Categorias.OrderBy(u => u.Nombre).ToListAsync();
                        foreach (var item in list)
                        {
                            Options.Add(new Return.Entry._List._Options { Text = item.Nombre + " " + item.Emoji, Value = item.Nombre });
                        }
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = $"Cual es el la categoria del contacto?" } });
                        Response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = Options } };
                        Response_Api.Answers = Answers;
                        Response_Api.Parameters = new Return.Options { Status = 1 };
                        return Ok(Response_Api);
                    }
                    else
                    {
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = $"Flujo terminado" } });
                        Response_Api.Parameters = new Return.Options { Status = -1 };
                        Response_Api.Answers = Answers;
                        return Ok(Response_Api);
                    }
                }
                else
                {
                    // Unknown step numbers, including -1, end the flow.
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = $"Flujo terminado" } });
                    Response_Api.Parameters = new Return.Options { Status = -1 };
                    Response_Api.Answers = Answers;
                    return Ok(Response_Api);
                }
            }
            catch (Exception err)
            {
                // The error handling matches the other flows: the error message and a closing
                // line, Status -1, still returned with HTTP 200.
                Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = $"Ocurrio un error en el flujo " + err.Message } });
                Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = $"Flujo terminado" } });
                Response_Api.Parameters = new Return.Options { Status = -1 };
                Response_Api.Answers = Answers;
                return Ok(Response_Api);
            }
        }
    }
}
