/*
 * Runs a multi-step chat conversation that assigns a user as representative of a street. Each
 * request's Body.Status selects the step, and each response's Parameters.Status tells the client
 * which step to send next. Step 0 offers the streets found in T_Representantes. Step 1 stores the
 * chosen street in T_Variables and shows its current representatives. Step 2 reads that street
 * back and inserts the new representative unless it is a duplicate, and step 3 either loops to
 * step 1 or ends. A status of -1 marks the end, including after any exception.
 */
using Fraccionamiento.Classes;
using Fraccionamiento.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Fraccionamiento.Controllers
{
    public partial class AdministracionController : ControllerBase
    {

        /// <summary>
        /// Lista de respuestas para el flujo asignar representante
        /// </summary>
        [HttpPost("[action]")]
        public async Task<ActionResult> AsignarRepresentante([FromBody] Message Body)
        {
            // Response_Api collects the question, messages and next status; Answers and Options
            // are filled by whichever branch runs and attached just before returning.
            Return Response_Api = new Return();
            List<Return.Message> Answers = new List<Return.Message>();
            List<Return.Entry._List._Options> Options = new List<Return.Entry._List._Options>();
            try
            {
                // Status 0 is the entry point: it needs no saved state, and its reply moves the
                // client to status 1.
                if (Body.Status == 0)
                {

                    // Builds the street menu only from streets that already have at least one
                    // representative row, with duplicates removed.
                    List<string> Calles = await db.T_Representantes.Select(u => u.Calle).Distinct().OrderBy(u => u).ToListAsync();
                    // Numeric street names are sorted by value rather than as text and placed
                    // before all others, so "10", "2", "A" becomes "2", "10", "A". Values too
                    // large for int, such as "99999999999", fail TryParse and fall into the
                    // non-numeric group.
                    List<string> Numeros = Calles.Where(item => int.TryParse(item, out _)).OrderBy(item => int.Parse(item)).ToList();
                    // Non-numeric names keep the order the database query returned them in.
                    List<string> Letras = Calles.Where(item => !int.TryParse(item, out _)).ToList();
                    List<string> Ordenadas = Numeros.Concat(Letras).ToList();
                    foreach (string calle in Ordenadas)
                    {
                        // Each option carries only a Value, so the street name is both what is
                        // shown and what the client sends back in Body.Text.
                        Options.Add(new Return.Entry._List._Options()
                        {
                            Value = calle
                        });
                    }

                    Response_Api.Question = new Return.Entry()
                    {
                        List = new Return.Entry._List
                        {
                            Options = Options
                        }
                    };
                    Answers.Add(new Return.Message()
                    {
                        Text = new Return.Message._Text()
                        {
                            Text = "Selecciona la calle"
                        }
                    });
                    Response_Api.Answers = Answers;
                    // Status 1 tells the client that the next request carries the selected street
                    // in Body.Text.
                    Response_Api.Parameters = new Return.Options()
                    {
                        Status = 1,
                    };
                    return Ok(Response_Api);
                }
                else if (Body.Status == 1)
                {
                    // Looks up the saved street for this chat, user and flow. An existing row is
                    // updated instead of adding another, so repeated passes through this step
                    // reuse the same row.
                    T_Variables Calle = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Asignar_Representante" && u.Name == "Calle" && u.User == Body.Username).FirstOrDefaultAsync();
                    if (Calle == null)
                    {
                        Calle = new T_Variables()
                        {
                            Chat = Body.Chatusername,
                            Flow = "Asignar_Representante",
                            Name = "Calle",
                            User = Body.Username,
                            Text = Body.Text
                        };
                        db.T_Variables.Add(Calle);
                    }
                    else
                    {
                        Calle.Text = Body.Text;
                    }
                    // Saving here lets step 2, which arrives as a separate request, read the
                    // chosen street back.
                    await db.SaveChangesAsync();

                    // Lists everyone already assigned to the chosen street; when there is nobody,
                    // the message shows an empty list between its headings.
                    List<T_Representantes> Existentes = await db.T_Representantes.Where(u => u.Calle == Body.Text).ToListAsync();
                    string Usuarios = "";
                    foreach (T_Representantes item in Existentes)
                    {
                        // Each name is HTML-encoded because the list is joined with <br> tags, so
                        // characters in a name display as text instead of being read as markup.
                        Usuarios = Usuarios + System.Net.WebUtility.HtmlEncode(item.Usuario) + "<br>";
                    }

                    // A free-text input replaces the pick list because the representative's user
                    // is typed, not chosen.
                    Response_Api.Question = new Return.Entry()
                    {
                        Input = new Return.Entry._Input()
                        {
                            Text = new Return.Entry._Input._Text()
                            {
                                Placeholder = "Ejemplo usuario@micuenta.com"
                            }
                        }
                    };
                    Answers.Add(new Return.Message()
                    {
                        Text = new Return.Message._Text()
                        {
                            Text = $"Estos son los usuario actualmente asignados<br><br>" + Usuarios + "<br>Comparteme el usuario del nuevo representante"
                        }
                    });
                    Response_Api.Answers = Answers;
                    // Status 2 sends the typed user to the duplicate check and insert.
                    Response_Api.Parameters = new Return.Options()
                    {
                        Status = 2,
                    };
                    return Ok(Response_Api);
                }
                else if (Body.Status == 2)
                {
                    // The street comes from the variable saved in step 1. If none was saved, Calle
                    // is null, reading Calle.Text throws, and the catch block ends the flow.
                    T_Variables Calle = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Asignar_Representante" && u.Name == "Calle" && u.User == Body.Username).FirstOrDefaultAsync();
                    //se valida si el usuario ya existe asignado a la calle
                    T_Representantes Existente = await db.T_Representantes.Where(u => u.Calle == Calle.Text && u.Usuario == Body.Text).FirstOrDefaultAsync();
                    // A user already assigned to this street is not inserted again; the prompt
                    // repeats with status 2 so another user can be entered.
                    if (Existente != null)
                    {
                        //Se generan los usuario existentes

                        List<T_Representantes> Existentes = await db.T_Representantes.Where(u => u.Calle == Calle.Text).ToListAsync();
                        string Usuarios = "";
                        foreach (T_Representantes item in Existentes)
                        {
                            Usuarios = Usuarios + System.Net.WebUtility.HtmlEncode(item.Usuario) + "<br>";
                        }

                        Response_Api.Question = new Return.Entry()
                        {
                            Input = new Return.Entry._Input()
                            {
                                Text = new Return.Entry._Input._Text() { Placeholder = "Ejemplo usuario@micuenta.com" }
                            }
                        };
                        // Repeats the step 1 list behind a warning, so the user sees why the entry
                        // was refused and who is already assigned.
                        Answers.Add(new Return.Message()
                        {
                            Text = new Return.Message._Text()
                            {
                                Text = $"⚠️El usuario ya existe asignado para esa calle⚠️, estos son los usuario actualmente asignados<br><br>" + Usuarios + "<br><br>Comparteme el usuario del nuevo representante"
                            }
                        });
                        Response_Api.Answers = Answers;
                        Response_Api.Parameters = new Return.Options()
                        {
                            Status = 2,
                        };
                        return Ok(Response_Api);
                    }
                    else
                    {
                        // The new row pairs the stored street with Body.Text exactly as sent.
                        T_Representantes Insert_Representante = new T_Representantes()
                        {
                            Calle = Calle.Text,
                            Usuario = Body.Text
                        };
                        db.T_Representantes.Add(Insert_Representante);
                        // The insert is saved before the reply is built, so a failure here goes to
                        // the catch block and the success message is never sent.
                        await db.SaveChangesAsync();

                        //se genera la pregunta para consultar si quiere seguir o no
                        Response_Api.Question = new Return.Entry()
                        {
                            List = new Return.Entry._List
                            {
                                Options = new List<Return.Entry._List._Options>(){
                                new Return.Entry._List._Options(){
                                    // This value must match the comparison in step 3 exactly,
                                    // since that check is case-sensitive.
                                    Value = "Si"
                                },
                                new Return.Entry._List._Options(){
                                    Value = "No"
                                }
                                }
                            }
                        };
                        Answers.Add(new Return.Message()
                        {
                            Text = new Return.Message._Text()
                            {
                                Text = $"✅El usuario fue asignado correctamente✅, le gustaria asignar otro representante?"
                            }
                        });
                        Response_Api.Answers = Answers;
                        // Status 3 routes the Si/No answer to the continue-or-finish step.
                        Response_Api.Parameters = new Return.Options()
                        {
                            Status = 3,
                        };
                        return Ok(Response_Api);
                    }
                }
                else if (Body.Status == 3)
                {
                    // Only the exact text "Si" continues; "si", "No" or any other text ends the
                    // flow.
                    if (Body.Text=="Si")
                    {
                        // Rebuilds the same street menu as status 0. The street just assigned is
                        // now sure to be included, and the reply returns to status 1 to restart
                        // the selection.
                        List<string> Calles = await db.T_Representantes.Select(u => u.Calle).Distinct().OrderBy(u => u).ToListAsync();
                        List<string> Numeros = Calles.Where(item => int.TryParse(item, out _)).OrderBy(item => int.Parse(item)).ToList();
                        List<string> Letras = Calles.Where(item => !int.TryParse(item, out _)).ToList();
                        List<string> Ordenadas = Numeros.Concat(Letras).ToList();
                        foreach (string calle in Ordenadas)
                        {
                            Options.Add(new Return.Entry._List._Options()
                            {
                                Value = calle
                            });
                        }

                        Response_Api.Question = new Return.Entry()
                        {
                            List = new Return.Entry._List
                            {
                                Options = Options
                            }
                        };
                        Answers.Add(new Return.Message()
                        {
                            Text = new Return.Message._Text()
                            {
                                Text = "Selecciona la calle"
                            }
                        });
                        Response_Api.Answers = Answers;
                        Response_Api.Parameters = new Return.Options()
                        {
                            Status = 1,
                        };
                        return Ok(Response_Api);
                    }
                    else
                    {
                        Answers.Add(new Return.Message()
                        {
                            Text = new Return.Message._Text()
                            {
                                Text = "Flujo terminado"
                            }
                        });
                        // -1 tells the client the flow is over and no further step is expected.
                        Response_Api.Parameters = new Return.Options()
                        {
                            Status = -1,
                        };
                        Response_Api.Answers = Answers;
                        return Ok(Response_Api);
                    }
                }
                else
                {
                    // Any status outside 0 to 3 ends the flow without touching the database.
                    Answers.Add(new Return.Message()
                    {
                        Text = new Return.Message._Text()
                        {
                            Text = "Flujo terminado"
                        }
                    });
                    Response_Api.Parameters = new Return.Options()
                    {
                        Status = -1,
                    };
                    Response_Api.Answers = Answers;
                    return Ok(Response_Api);
                }
            }
            catch (Exception ex)
            {
                // Any exception, whether from the database or from a missing saved street, is
                // reported with its message, followed by the closing message.
                Answers.Add(new Return.Message
                {
                    Text = new Return.Message._Text()
                    {
                        Text = $"Ocurrio un error en el flujo " + ex.Message
                    }
                });
                Answers.Add(new Return.Message()
                {
                    Text = new Return.Message._Text()
                    {
                        Text = "Flujo terminado"
                    }
                });
                // Errors still come back through Ok with status -1, so the client learns of the
                // failure from the messages and status, not from the HTTP result.
                Response_Api.Parameters = new Return.Options()
                {
                    Status = -1,
                };
                Response_Api.Answers = Answers;
                return Ok(Response_Api);
            }
        }
    }
}
