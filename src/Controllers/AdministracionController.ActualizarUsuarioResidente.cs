/*
 * Runs a multi-step chat conversation in which the user picks a street, a house and one of its
 * residents, then sets, replaces or clears that resident's Correo value. Each call gets the
 * current step in Body.Status and the user's last answer in Body.Text. It replies with messages,
 * an optional list or text prompt, and the next step number in Parameters.Status, where -1 ends
 * the flow. Answers from earlier steps are kept between calls as T_Variables rows keyed by chat,
 * user, the flow name "Asignar_Usuario_Domicilio" and the names Calle, Casa and Residente. Later
 * steps read these rows back to find the T_Domicilios and T_Domicilios_Residentes rows, so the
 * steps depend on being called in order: 0 or 7, then 1, 2 and 3, then 4, 5 or 6, and back to 7.
 */
using Fraccionamiento.Classes;
using Fraccionamiento.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Fraccionamiento.Controllers
{
    public partial class AdministracionController : ControllerBase
    {
        /// <summary>
        /// Single POST endpoint whose route is the action name; it branches on Body.Status. Every
        /// branch returns 200 OK with a Return object, including on error, so callers tell success
        /// from failure by the messages and Parameters.Status, not by the HTTP code.
        /// </summary>
        [HttpPost("[action]")]
        public async Task<ActionResult> ActualizarUsuarioResidente([FromBody] Message Body)
        {
            // Response_Api is filled in by whichever branch runs; Answers and Options start empty
            // on every call and are attached to it just before returning.
            Return Response_Api=new Return();
            List<Return.Message> Answers=new List<Return.Message>();
            // Options collects list choices for the branches that build a list from data (streets,
            // houses, resident names) and for the Eliminar confirmation; the other fixed Si/No and
            // Actualizar/Eliminar lists are built inline.
            List<Return.Entry._List._Options> Options=new List<Return.Entry._List._Options>();
            try
            {
                // Step 0 starts the flow by offering every distinct street in T_Domicilios as a
                // list option and moving the conversation to step 1.
                if (Body.Status == 0)
                {
                    // The query returns distinct streets ordered as text, which puts "10" before
                    // "2"; the following lines re-sort the entries that parse as int by their
                    // numeric value and append the rest in their text order.
                    var Calles = await db.T_Domicilios.Select(u => u.Calle).Distinct().OrderBy(u => u).ToListAsync();
                    var numerosEnTexto = Calles.Where(item => int.TryParse(item, out _)).ToList();
                    var numerosOrdenados = numerosEnTexto.OrderBy(item => int.Parse(item)).ToList();
                    var noNumeros = Calles.Where(item => !int.TryParse(item, out _)).ToList();
                    // Example: for streets "10", "2", "B" and "A" the query yields "10", "2", "A",
                    // "B", the numeric part becomes "2", "10", and the final order is "2", "10",
                    // "A", "B".
                    var listaOrdenada = numerosOrdenados.Concat(noNumeros).ToList();
                    foreach (var item in listaOrdenada) {
                    Options.Add(new Return.Entry._List._Options { 
                    Value = item
                    }); 
                    }
                    // Only Value is set on each option, and step 1 uses Body.Text directly as the
                    // street, so the answer must match one of these values exactly.
                    Response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options=Options } };
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Selecciona la calle" } });
                    Response_Api.Answers = Answers;
                    // Parameters.Status carries the step number the caller sends back with the
                    // next answer.
                    Response_Api.Parameters=new Return.Options
                    { 
                        Status=1
                    };
                    return Ok(Response_Api);
                }
                // Step 1 receives the chosen street in Body.Text, stores it, and lists the houses
                // on that street.
                if (Body.Status == 1)
                {
                    // Finds the saved street for this chat and user using the same four fields
                    // that every step uses. If there is none, a new row is added; otherwise its
                    // Text is overwritten, so a repeated pass through the flow reuses the row.
                    var Calle = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Asignar_Usuario_Domicilio" && u.Name=="Calle" && u.User==Body.Username).FirstOrDefaultAsync();
                    if (Calle == null)
                    {
                        Calle = new T_Variables
                        {
                            Chat = Body.Chatusername,
                            Flow = "Asignar_Usuario_Domicilio",
                            Name = "Calle",
                            User = Body.Username,
                            Text=Body.Text
                        };
                        db.T_Variables.Add(Calle);
                    }
                    else
                    {
                        Calle.Text = Body.Text;
                    }
                    // Saving before the response makes the street available to steps 2, 3, 5 and
                    // 6, which read it back in later requests.
                    await db.SaveChangesAsync();
                    // Houses are filtered by Body.Text rather than by the stored row, then sorted
                    // the same way as streets. For example, "3", "12" and "1A" come from the query
                    // as "12", "1A", "3" and end up as "3", "12", "1A".
                    var Casas = await db.T_Domicilios.Where(u => u.Calle == Body.Text).Select(u => u.Casa).Distinct().OrderBy(u => u).ToListAsync();
                    var numerosEnTexto_Casas= Casas.Where(item => int.TryParse(item, out _)).ToList();
                    var numerosOrdenados_Casas = numerosEnTexto_Casas.OrderBy(item => int.Parse(item)).ToList();
                    var noNumeros_Casas= Casas.Where(item => !int.TryParse(item, out _)).ToList();
                    var listaOrdenada_Casas = numerosOrdenados_Casas.Concat(noNumeros_Casas).ToList();
                    foreach (var item in listaOrdenada_Casas)
                    {
                        Options.Add(new Return.Entry._List._Options
                        {
                            Value = item
                        });
                    }
                    // A street with no matching houses still moves to step 2, but with an empty
                    // option list.
                    Response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = Options } };
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Selecciona el domicilio" } });
                    Response_Api.Answers = Answers;
                    Response_Api.Parameters = new Return.Options
                    {
                        Status = 2
                    };
                    return Ok(Response_Api);
                }
                // Step 2 receives the house, stores it, and resolves the address from the saved
                // street together with this house.
                if (Body.Status == 2)
                {
                    var Casa = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Asignar_Usuario_Domicilio" && u.Name == "Casa" && u.User==Body.Username).FirstOrDefaultAsync();
                    if (Casa == null)
                    {
                        Casa = new T_Variables
                        {
                            Chat = Body.Chatusername,
                            Flow = "Asignar_Usuario_Domicilio",
                            Name = "Casa",
                            User = Body.Username,
                            Text = Body.Text
                        };
                        db.T_Variables.Add(Casa);
                    }
                    else
                    {
                        Casa.Text = Body.Text;
                    }
                    // The Casa row is saved before the street is read back, so steps 3, 5 and 6
                    // can later find both values in T_Variables.
                    await db.SaveChangesAsync();
                    var Calle = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Asignar_Usuario_Domicilio" && u.Name == "Calle" && u.User==Body.Username).FirstOrDefaultAsync();
                    // FirstOrDefaultAsync takes a T_Domicilios row whose Calle and Casa both
                    // match; if the pair matches more than one row, only one of them is used.
                    var Domicilio=await db.T_Domicilios.Where(U=>U.Calle==Calle.Text && U.Casa==Casa.Text).FirstOrDefaultAsync();
                    // When no address matches, the response stays at step 2 and sets no Question,
                    // so it carries only the warning text.
                    if (Domicilio == null)
                    {
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "⚠️No se encontro el domicilio, selecciona el domicilio" } });
                        Response_Api.Answers = Answers;
                        Response_Api.Parameters = new Return.Options { Status = 2 };
                        return Ok(Response_Api);
                    }
                    // All residents linked to the address by Domicilio_ID are loaded; their Nombre
                    // values become the choices for step 3.
                    var Usuarios = await db.T_Domicilios_Residentes.Where(u => u.Domicilio_ID == Domicilio.ID).ToListAsync();
                    // With no residents there is nothing to update, so the user is asked Si/No and
                    // sent to step 7, where "Si" restarts at the street list.
                    if (Usuarios.Count == 0)
                    {
                        Response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = new List<Return.Entry._List._Options> {
                                new Return.Entry._List._Options
                                {
                                    Value="Si"
                                },
                                new Return.Entry._List._Options
                                {
                                    Value="No"
                                }
                            } } };
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "⚠️El domicilio no cuenta con residentes⚠️, es necesario agregarlo y asignarlo al domicilio primero, te gustaria actualizar otro domicilio?" } });
                        Response_Api.Answers = Answers;
                        Response_Api.Parameters = new Return.Options
                        {
                            Status = 7
                        };
                        return Ok(Response_Api);
                    }
                    // Residents are listed in query order with Nombre as the option value. Two
                    // residents with the same name appear as two identical options, and step 3
                    // resolves that name to the first match.
                    foreach (var Usuario in Usuarios) {
                        Options.Add(new Return.Entry._List._Options { 
                       Value=Usuario.Nombre
                        });
                    }
                    Response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = Options } };
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Cual es el residente que buscas actualizar?" } });
                    Response_Api.Answers = Answers;
                    Response_Api.Parameters = new Return.Options
                    {
                        Status = 3
                    };
                    return Ok(Response_Api);
                }
                // Step 3 receives the chosen resident name, stores it, and picks the next step
                // from the resident's current Correo.
                if (Body.Status == 3)
                {
                    var Residente = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Asignar_Usuario_Domicilio" && u.Name == "Residente" && u.User == Body.Username).FirstOrDefaultAsync();
                    if (Residente == null)
                    {
                        Residente = new T_Variables
                        {
                            Chat = Body.Chatusername,
                            Flow = "Asignar_Usuario_Domicilio",
                            Name = "Residente",
                            User = Body.Username,
                            Text = Body.Text
                        };
                        db.T_Variables.Add(Residente);
                    }
                    else
                    {
                        Residente.Text = Body.Text;
                    }
                    await db.SaveChangesAsync();
                    // Street and house are read back from T_Variables because each request starts
                    // fresh; only the values saved at steps 1 and 2 link this call to the earlier
                    // ones.
                    var Casa = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Asignar_Usuario_Domicilio" && u.Name == "Casa" && u.User == Body.Username).FirstOrDefaultAsync();
                    var Calle = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Asignar_Usuario_Domicilio" && u.Name == "Calle" && u.User == Body.Username).FirstOrDefaultAsync();
                    var Domicilio = await db.T_Domicilios.Where(U => U.Calle == Calle.Text && U.Casa == Casa.Text).FirstOrDefaultAsync();
                    // The resident is matched by address ID and exact Nombre, the same text that
                    // was offered as an option at step 2.
                    var Usuario=await db.T_Domicilios_Residentes.Where(u=>u.Domicilio_ID==Domicilio.ID && u.Nombre==Residente.Text).FirstOrDefaultAsync();
                    // An unknown name keeps the conversation at step 3 with a warning and no new
                    // list.
                    if (Usuario == null)
                    {
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "⚠️No se encontro el residente, selecciona el residente" } });
                        Response_Api.Answers = Answers;
                        Response_Api.Parameters = new Return.Options { Status = 3 };
                        return Ok(Response_Api);
                    }
                    // A null Correo leaves nothing to update or delete, so the flow skips step 4
                    // and asks straight away for a value to store at step 5. Only null counts as
                    // missing; an empty string takes the Actualizar/Eliminar branch below.
                    if (Usuario.Correo == null)
                    {
                        // The Input prompt asks for free text instead of a list choice; the
                        // placeholder only shows an example of the expected form.
                        Response_Api.Question = new Return.Entry
                        {
                            Input = new Return.Entry._Input
                            {
                                Text = new Return.Entry._Input._Text
                                {
                                    Placeholder = "Ejemplo Usuario@micuenta.com"
                                }
                            }
                        };
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "⚠️Actualmente no tiene usuario⚠️, enviame el usuario para asignar porfavor" } });
                        Response_Api.Answers = Answers;
                        Response_Api.Parameters = new Return.Options
                        {
                            Status=5
                        };
                        return Ok(Response_Api);
                    }
                    // Each option shows an emoji label in Text but carries the plain word in
                    // Value, and step 4 compares Body.Text against the plain words.
                    Response_Api.Question = new Return.Entry { List=new Return.Entry._List { Options = new List<Return.Entry._List._Options> { 
                    new Return.Entry._List._Options { Value="Actualizar",
                    Text="✍️Actualizar"
                    },
                    new Return.Entry._List._Options { Value="Eliminar",
                    Text="🗑️Eliminar"}
                }} };
                    // WebUtility.HtmlEncode escapes characters such as <, > and & in the stored
                    // Correo before it is placed in the message text.
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Actualmente tiene este usuario "+ System.Net.WebUtility.HtmlEncode(Usuario.Correo) +", que opcion te interesa" } });
                    Response_Api.Answers = Answers;
                    Response_Api.Parameters = new Return.Options
                    {
                        Status=4
                    };
                    return Ok(Response_Api);
                }
                // Step 4 acts on the Actualizar/Eliminar choice. The comparisons are exact and
                // case-sensitive, so "actualizar" or the emoji label falls through to the retry at
                // the end of this step.
                if (Body.Status == 4)
                {
                    if (Body.Text == "Actualizar")
                    {
                        // Actualizar asks for a free-text value and goes to step 5, the same step
                        // used when the resident had no Correo.
                        Response_Api.Question = new Return.Entry
                        {
                            Input = new Return.Entry._Input
                            {
                                Text = new Return.Entry._Input._Text
                                {
                                    Placeholder = "Ejemplo tucorreo@cuenta.com"
                                }
                            }
                        };
                        Answers.Add(new Return.Message
                        {
                            Text = new Return.Message._Text
                            {
                                Text = "Enviame porfavor el nuevo usuario para asignar al domicilio"
                            }
                        });
                        Response_Api.Answers = Answers;
                        Response_Api.Parameters = new Return.Options
                        {
                            Status = 5
                        };
                        return Ok(Response_Api);
                    }
                    // Eliminar only asks for confirmation and goes to step 6; nothing is changed
                    // at this point.
                    if (Body.Text == "Eliminar") {
                        Options.Add(new Return.Entry._List._Options
                        {
                            Value="Si"
                        });
                        Options.Add(new Return.Entry._List._Options
                        {
                            Value = "No"
                        });
          Response_Api.Question = new Return.Entry
                        {
                            List = new Return.Entry._List 
                            {
                                Options=Options
                            }
                        };
                        Answers.Add(new Return.Message
                        {
                            Text = new Return.Message._Text
                            {
                                Text = "⚠️Esta seguro de eliminar el usuario para el residente seleccionado?"
                            }
                        });
                        Response_Api.Answers = Answers;
                        Response_Api.Parameters = new Return.Options
                        {
                            Status = 6
                        };
                        return Ok(Response_Api);
                    }
                    // Any other text repeats the same two options and keeps the conversation at
                    // step 4.
                    Answers.Add(new Return.Message { 
                    Text=new Return.Message._Text
                    { 
                    Text="⚠️No selecciono ninguna opcion valida, que opcion buscas?"
                    }
                    });
                    Response_Api.Question = new Return.Entry
                    {
                        List = new Return.Entry._List
                        { 
                        Options=new List<Return.Entry._List._Options> { 
                        new Return.Entry._List._Options{
                        Value="Actualizar",
                        Text="✍️Actualizar"
                        },
                        new Return.Entry._List._Options
                        {
                        Value="Eliminar",
                        Text="🗑️Eliminar"
                        }
                        }}
                    };
                    Response_Api.Answers = Answers;
                    Response_Api.Parameters = new Return.Options
                    {
                        Status = 4
                    };
                    return Ok(Response_Api);
                }
                // Step 5 writes Body.Text into the selected resident's Correo exactly as sent,
                // using all three stored answers to find the resident again.
                if (Body.Status == 5)
                {
                    var Residente = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Asignar_Usuario_Domicilio" && u.Name == "Residente" && u.User == Body.Username).FirstOrDefaultAsync();
                    var Casa = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Asignar_Usuario_Domicilio" && u.Name == "Casa" && u.User == Body.Username).FirstOrDefaultAsync();
                    var Calle = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Asignar_Usuario_Domicilio" && u.Name == "Calle" && u.User == Body.Username).FirstOrDefaultAsync();
                    var Domicilio = await db.T_Domicilios.Where(U => U.Calle == Calle.Text && U.Casa == Casa.Text).FirstOrDefaultAsync();
                    // The resident is looked up again rather than carried over from step 3, so
                    // this step needs the stored street, house and name to still match the address
                    // and resident chosen earlier.
                    var Usuario = await db.T_Domicilios_Residentes.Where(u => u.Domicilio_ID == Domicilio.ID && u.Nombre==Residente.Text).FirstOrDefaultAsync();
                    Usuario.Correo = Body.Text;
                    // After saving, the user is offered Si/No for another update and sent to step
                    // 7.
                    await db.SaveChangesAsync();
                    Response_Api.Question = new Return.Entry
                    {
                        List = new Return.Entry._List
                        {
                            Options = new List<Return.Entry._List._Options> {
                                new Return.Entry._List._Options
                                {
                                    Value="Si"
                                },
                                new Return.Entry._List._Options
                                {
                                    Value="No"
                                }
                            }
                        }
                    };
                    Answers.Add(new Return.Message
                    {
                        Text = new Return.Message._Text
                        {
                            Text = "✅Los cambios fueron guardados con exito✅, le gustaria actualizar otro usuario?"
                        }
                    });
                    Response_Api.Answers = Answers;
                    Response_Api.Parameters = new Return.Options
                    {
                        Status = 7
                    };
                    return Ok(Response_Api);
                }
                // Step 6 handles the delete confirmation. Only an exact "Si" clears the Correo;
                // any other answer leaves the data unchanged.
                if (Body.Status == 6) {
                if (Body.Text == "Si")
                    {
                        var Casa = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Asignar_Usuario_Domicilio" && u.Name == "Casa" && u.User == Body.Username).FirstOrDefaultAsync();
                        var Calle = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Asignar_Usuario_Domicilio" && u.Name == "Calle" && u.User == Body.Username).FirstOrDefaultAsync();
                        var Domicilio = await db.T_Domicilios.Where(U => U.Calle == Calle.Text && U.Casa == Casa.Text).FirstOrDefaultAsync();
                        var Residente=await db.T_Variables.Where(u=>u.Chat==Body.Chatusername && u.Flow== "Asignar_Usuario_Domicilio" && u.Name=="Residente" && u.User==Body.Username).FirstOrDefaultAsync();
                        var Usuario = await db.T_Domicilios_Residentes.Where(u => u.Domicilio_ID == Domicilio.ID && u.Nombre==Residente.Text).FirstOrDefaultAsync();
                        // Clearing sets Correo to null instead of removing the resident row, so
                        // the resident stays linked to the address, and on a later pass step 3
                        // treats them as having no user.
                        Usuario.Correo = null;
                        await db.SaveChangesAsync();
                        Response_Api.Question = new Return.Entry
                        {
                            List = new Return.Entry._List
                            {
                                Options = new List<Return.Entry._List._Options> {
                                new Return.Entry._List._Options
                                {
                                    Value="Si"
                                },
                                new Return.Entry._List._Options
                                {
                                    Value="No"
                                }
                            }
                            }
                        };
                        Answers.Add(new Return.Message
                        {
                            Text = new Return.Message._Text
                            {
                                Text = "✅Los cambios fueron guardados con exito✅, le gustaria actualizar otro usuario?"
                            }
                        });
                        Response_Api.Answers = Answers;
                        Response_Api.Parameters = new Return.Options
                        {
                            Status = 7
                        };
                        return Ok(Response_Api);
                    }
                    // Declining still offers Si/No for another round at step 7, with a message
                    // saying nothing was saved.
                    Response_Api.Question = new Return.Entry
                    {
                        List = new Return.Entry._List
                        {
                            Options = new List<Return.Entry._List._Options> {
                                new Return.Entry._List._Options
                                {
                                    Value="Si"
                                },
                                new Return.Entry._List._Options
                                {
                                    Value="No"
                                }
                            }
                        }
                    };
                    Answers.Add(new Return.Message
                    {
                        Text = new Return.Message._Text
                        {
                            Text = "🤐Los cambios no se guardaron, le gustaria actualizar otro usuario?"
                        }
                    });
                    Response_Api.Answers = Answers;
                    Response_Api.Parameters = new Return.Options
                    {
                        Status = 7
                    };
                    return Ok(Response_Api);
                }
                // Step 7 decides whether to loop. "Si" rebuilds the street list exactly as step 0
                // does and returns to step 1; anything else ends the flow.
                if (Body.Status == 7)
                {
                    if (Body.Text == "Si")
                    {
                        // The stored Calle, Casa and Residente rows are not cleared here; the next
                        // pass overwrites them at steps 1 to 3.
                        var Calles = await db.T_Domicilios.Select(u => u.Calle).Distinct().OrderBy(u => u).ToListAsync();
                        var numerosEnTexto = Calles.Where(item => int.TryParse(item, out _)).ToList();
                        var numerosOrdenados = numerosEnTexto.OrderBy(item => int.Parse(item)).ToList();
                        var noNumeros = Calles.Where(item => !int.TryParse(item, out _)).ToList();
                        var listaOrdenada = numerosOrdenados.Concat(noNumeros).ToList();
                        foreach (var item in listaOrdenada)
                        {
                            Options.Add(new Return.Entry._List._Options
                            {
                                Value = item
                            });
                        }
                        Response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = Options } };
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Selecciona la calle" } });
                        Response_Api.Answers = Answers;
                        Response_Api.Parameters = new Return.Options
                        {
                            Status = 1
                        };
                        return Ok(Response_Api);
                    }
                    // Status -1 is returned together with "Flujo terminado" on every path that
                    // ends the conversation.
                    Answers.Add(new Return.Message
                    {
                        Text = new Return.Message._Text
                        {
                            Text = "Flujo terminado"
                        }
                    });
                    Response_Api.Parameters = new Return.Options
                    {
                        Status = -1
                    };
                    Response_Api.Answers = Answers;
                    return Ok(Response_Api);
                }
                // Any Status outside 0 to 7 reaches this point and ends the flow in the same way.
                Answers.Add(new Return.Message
                {
                    Text = new Return.Message._Text
                    {
                        Text = "Flujo terminado"
                    }
                });
                Response_Api.Parameters = new Return.Options
                {
                    Status = -1
                };
                Response_Api.Answers = Answers;
                return Ok(Response_Api);
            }catch(Exception ex)
            {
                // Any exception from the steps above, including database errors, is reported as
                // chat text containing its message, followed by the end-of-flow text and Status
                // -1, and the call still returns 200 OK.
                Answers.Add(new Return.Message
                {
                    Text = new Return.Message._Text
                    {
                        Text = "Ocurrio un error en el flujo "+ex.Message
                    }
                });
                Answers.Add(new Return.Message
                {
                    Text = new Return.Message._Text
                    {
                        Text = "Flujo terminado"
                    }
                });
                Response_Api.Parameters = new Return.Options
                {
                    Status = -1
                };
                Response_Api.Answers = Answers;
                return Ok(Response_Api);}
        }
    }
}
