/*
 * Runs a multi-step chat conversation in which the user picks a street, a house on that street and
 * one of its residents, and then renames that resident or clears the name. Each request carries
 * the current step in Body.Status. Each branch answers with messages, an optional list or
 * text-input question, and in Parameters.Status the step that handles the next reply, or -1 to
 * close the flow. Nothing is kept in memory between requests, so choices are stored as T_Variables
 * rows keyed by flow name, chat, user and a variable name ("Calle", "Casa", "Residente"), and
 * later steps read them back. Steps 1 to 3 write these variables, and only steps 5 and 6 change
 * resident rows in T_Domicilios_Residentes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Net.Mail;
using Fraccionamiento.Classes;
using Fraccionamiento.Models;
using Microsoft.AspNetCore.Hosting;
using QRCoder;
using static Fraccionamiento.Classes.Return;
using Microsoft.AspNetCore.Authorization.Infrastructure;

namespace Fraccionamiento.Controllers
{
    public partial class AdministracionController : ControllerBase
    {
        /// <summary>
        /// Single POST endpoint for the whole flow; the [action] token makes the route segment the
        /// method name. Every return, including the catch block, is 200 OK with a Return body, so
        /// the outcome travels in the messages and Parameters.Status rather than in the HTTP status
        /// code.
        /// </summary>
        [HttpPost("[action]")]
        public async Task<ActionResult> ActualizarNombreResidente([FromBody]Classes.Message Body)
        {
            // Filled by whichever branch runs. Question stays unset on paths that only send text,
            // such as the not-found warnings and the closing message.
            Return Response_Api = new Return();
            // Messages shown to the user in order. The catch block appends to this same list, so a
            // message added before an exception is still sent.
            List<Return.Message> Answers = new List<Return.Message>();
            // Shared list for branches that build their options in a loop or step by step
            // (streets, houses, residents, the delete confirmation). Other branches build their
            // own lists inline.
            List<Return.Entry._List._Options> Options = new List<Return.Entry._List._Options>();
            try
            {
                // Step 0 is the entry point and lists every distinct street found in T_Domicilios.
                if (Body.Status == 0)
                {
                    // Distinct street names in the order the query sorts them. Non-numeric names
                    // keep this order in the final list.
                    List<string> Calles_Options = await db.T_Domicilios.Select(u => u.Calle).Distinct().OrderBy(u => u).ToListAsync();
                    // Names that parse as int are sorted again by numeric value, so "2" comes
                    // before "10" even if the query placed "10" first. For query order "10", "2",
                    // "Roble" this gives "2", "10".
                    List<string> Current_Numbers = Calles_Options.Where(item => int.TryParse(item, out _)).OrderBy(item => int.Parse(item)).ToList();
                    List<string> Non_Numeric = Calles_Options.Where(item => !int.TryParse(item, out _)).ToList();
                    // Numeric names come first, then the non-numeric ones in query order; the
                    // example becomes "2", "10", "Roble".
                    List<string> Current_List = Current_Numbers.Concat(Non_Numeric).ToList();
                    foreach (string item in Current_List)
                    {
                        // Only Value is set, so the option label and the text sent back by the
                        // user are the street name itself.
                        Options.Add(new Entry._List._Options { Value = item});
                    }
                    Response_Api.Question = new Entry
                    {
                        List = new Entry._List
                        {
                            Options = Options
                        }
                    };
                    Answers.Add(new Return.Message
                    {
                        Text = new Return.Message._Text
                        {
                            Text = "Selecciona la calle"
                        }
                    });
                    Response_Api.Answers = Answers;
                    // Sends the next reply to step 1, which treats Body.Text as the chosen street.
                    Response_Api.Parameters = new Return.Options
                    {
                        Status = 1
                    };
                    return Ok(Response_Api);

                }
                else if (Body.Status == 1)
                {
                    // Step 1: the reply is the chosen street. An existing "Calle" row for this
                    // flow, chat and user is searched first, and a row is added only when none
                    // exists, so repeating the flow overwrites the value in place.
                    var Save_Calle = await db.T_Variables.Where(u => u.Flow == "Actualizar_Nombre_Residente" && u.Chat == Body.Chatusername && u.User == Body.Username && u.Name == "Calle").FirstOrDefaultAsync();
                    if (Save_Calle == null)
                    {
                        Save_Calle = new T_Variables
                        {
                            Chat = Body.Chatusername,
                            Flow = "Actualizar_Nombre_Residente",
                            Name = "Calle",
                            User = Body.Username,
                            Text = Body.Text
                        };
                        db.T_Variables.Add(Save_Calle);
                    }
                    else
                    {
                        Save_Calle.Text = Body.Text;
                    }
                    // The street is saved before the houses are listed because steps 2, 3, 5 and 6
                    // read it back from this row.
                    await db.SaveChangesAsync();
                    // Only houses on the chosen street. The comparison with Body.Text is exact, so
                    // a typed street that matches no address returns an empty list and still moves
                    // on to step 2.
                    List<string> Casas_Options = await db.T_Domicilios.Where(u => u.Calle == Body.Text).Select(u => u.Casa).Distinct().OrderBy(u => u).ToListAsync();
                    // Same numeric-first ordering as the streets. For query order "1", "12", "3B":
                    // "1" and "12" parse and sort as 1 and 12, and "3B" follows as non-numeric.
                    List<string> Current_Numbers = Casas_Options.Where(item => int.TryParse(item, out _)).OrderBy(item => int.Parse(item)).ToList();
                    List<string> Non_Numeric = Casas_Options.Where(item => !int.TryParse(item, out _)).ToList();
                    List<string> Current_List = Current_Numbers.Concat(Non_Numeric).ToList();
                    foreach (string item in Current_List)
                    {
                        Options.Add(new Entry._List._Options { Value = item });
                    }
                    Response_Api.Question = new Entry
                    {
                        List = new Entry._List
                        {
                            Options = Options
                        }
                    };
                    Answers.Add(new Return.Message
                    {
                        Text = new Return.Message._Text
                        {
                            Text = "Selecciona el domicilio"
                        }
                    });
                    Response_Api.Answers = Answers;
                    // The next reply is a house number, handled by step 2.
                    Response_Api.Parameters = new Return.Options
                    {
                        Status = 2
                    };
                    return Ok(Response_Api);
                }
                else if (Body.Status == 2)
                {
                    // Step 2: the reply is the chosen house, saved under "Casa" with the same
                    // find-or-add logic as the street.
                    var Save_Casa = await db.T_Variables.Where(u => u.Flow == "Actualizar_Nombre_Residente" && u.Chat == Body.Chatusername && u.User == Body.Username && u.Name == "Casa").FirstOrDefaultAsync();
                    if (Save_Casa == null)
                    {
                        Save_Casa = new T_Variables
                        {
                            Chat = Body.Chatusername,
                            Flow = "Actualizar_Nombre_Residente",
                            Name = "Casa",
                            User = Body.Username,
                            Text = Body.Text
                        };
                        db.T_Variables.Add(Save_Casa);
                    }
                    else
                    {
                        Save_Casa.Text = Body.Text;
                    }
                    await db.SaveChangesAsync();

                    // The street saved in step 1 is read back, because this request carries only
                    // the house.
                    var Save_Calle = await db.T_Variables.Where(u => u.Flow == "Actualizar_Nombre_Residente" && u.Chat == Body.Chatusername && u.User == Body.Username && u.Name == "Calle").FirstOrDefaultAsync();
                    // Matches the address by both street and house text and uses the first match.
                    var Domicilio = await db.T_Domicilios.Where(U => U.Calle == Save_Calle.Text && U.Casa == Save_Casa.Text).FirstOrDefaultAsync();
                    // Unknown house: only the warning is sent, with no list, and Status stays 2,
                    // so the next reply is tried again as a house.
                    if (Domicilio == null)
                    {
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "⚠️No se encontro el domicilio, selecciona el domicilio" } });
                        Response_Api.Answers = Answers;
                        Response_Api.Parameters = new Return.Options { Status = 2 };
                        return Ok(Response_Api);
                    }
                    
                   // This validation is in case a residents don't be assigned, otherwise the user don't be can continue.
                    var Current_Residents = await db.T_Domicilios_Residentes.Where(u => u.Domicilio_ID == Domicilio.ID).ToListAsync();
                    // An address with no resident rows offers a Si/No choice routed to step 7,
                    // where "Si" restarts from the street list.
                    if (Current_Residents.Count == 0)
                    {
                        Response_Api.Question = new Entry
                        {
                            List = new Entry._List
                            {
                                Options = new List<Entry._List._Options>
                                {
                                    new Entry._List._Options
                                    {
                                        Value = "Si"
                                    },
                                    new Entry._List._Options
                                    {
                                        Value = "No"
                                    }
                                }
                            }
                        };
                        Answers.Add(new Return.Message
                        {
                            Text = new Return.Message._Text
                            {
                                Text = "⚠️El domicilio no cuenta con residentes⚠️, es necesario agregarlo y asignarlo al domicilio primero, te gustaria actualizar otro domicilio?"
                            }
                        });
                        Response_Api.Answers = Answers;
                        Response_Api.Parameters = new Return.Options
                        {
                            Status = 7
                        };
                        return Ok(Response_Api);
                    }

                    // One option per resident, with the resident's Nombre as its value. Step 3
                    // finds the resident again by this name, so the name is what identifies the
                    // chosen resident.
                    foreach (var item in Current_Residents)
                    {
                        Options.Add(new Entry._List._Options
                        {
                            Value = item.Nombre
                        });
                    }
                    Response_Api.Question = new Entry
                    {
                        List = new Entry._List
                        {
                            Options = Options
                        }
                    };
                    Answers.Add(new Return.Message
                    {
                        Text = new Return.Message._Text
                        {
                            Text = "Cual es el residente que buscas actualizar?"
                        }
                    });
                    Response_Api.Answers = Answers;
                    // The next reply is the resident's name, handled by step 3.
                    Response_Api.Parameters = new Return.Options
                    {
                        Status = 3
                    };
                    return Ok(Response_Api);
                }
                else if (Body.Status == 3)
                {
                    // Step 3: the reply is the chosen resident's name, saved under "Residente"
                    // with the same find-or-add logic.
                    var Save_Residente = await db.T_Variables.Where(u => u.Flow == "Actualizar_Nombre_Residente" && u.Chat == Body.Chatusername && u.User == Body.Username && u.Name == "Residente").FirstOrDefaultAsync();
                    if (Save_Residente == null)
                    {
                        Save_Residente = new T_Variables
                        {
                            Chat = Body.Chatusername,
                            Flow = "Actualizar_Nombre_Residente",
                            Name = "Residente",
                            User = Body.Username,
                            Text = Body.Text
                        };
                        db.T_Variables.Add(Save_Residente);
                    }
                    else
                    {
                        Save_Residente.Text = Body.Text;
                    }

                    await db.SaveChangesAsync();

                    // Street and house are read back to rebuild the address, because only the
                    // resident name arrives in this request.
                    var Save_Casa = await db.T_Variables.Where(u => u.Flow == "Actualizar_Nombre_Residente" && u.Chat == Body.Chatusername && u.User == Body.Username && u.Name == "Casa").FirstOrDefaultAsync();
                    var Save_Calle = await db.T_Variables.Where(u => u.Flow == "Actualizar_Nombre_Residente" && u.Chat == Body.Chatusername && u.User == Body.Username && u.Name == "Calle").FirstOrDefaultAsync();
                    var Domicilio = await db.T_Domicilios.Where(U => U.Calle == Save_Calle.Text && U.Casa == Save_Casa.Text).FirstOrDefaultAsync();
                    // The resident is matched by address ID plus exact name. If two residents at
                    // one address share a name, the first row returned is used.
                    var Residente = await db.T_Domicilios_Residentes.Where(u => u.Domicilio_ID == Domicilio.ID && u.Nombre == Save_Residente.Text).FirstOrDefaultAsync();
                    // No match: a warning is sent and Status stays 3, so the next reply is tried
                    // again as a resident name.
                    if (Residente == null)
                    {
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "⚠️No se encontro el residente, selecciona el residente" } });
                        Response_Api.Answers = Answers;
                        Response_Api.Parameters = new Return.Options { Status = 3 };
                        return Ok(Response_Api);
                    }

                    // A resident with no name skips the update/delete menu. The user is asked for
                    // a name through a free-text input, and the flow goes straight to step 5.
                    if (Residente.Nombre == null)
                    {
                        Response_Api.Question = new Entry
                        {                               
                            Input = new Entry._Input
                            {
                                Text = new Entry._Input._Text
                                {
                                    Placeholder = "Ejemplo Carlos Ruiz Torres"
                                }
                            }
                        };
                        Answers.Add(new Return.Message
                        {
                            Text = new Return.Message._Text
                            {
                                Text = $"⚠️Actualmente no tiene nombre⚠️, enviame el nombre para asignar porfavor"
                            }
                        });
                        Response_Api.Answers = Answers;
                        Response_Api.Parameters = new Return.Options
                        {
                            Status = 5
                        };
                        return Ok(Response_Api);
                    }

                    // Value is the string that step 4 compares, and Text is the label shown with
                    // an emoji.
                    Response_Api.Question = new Entry
                    {
                        List = new Entry._List
                        {
                            Options = new List<Entry._List._Options>
                            {

                                new Entry._List._Options
                                {
                                    Value = "Actualizar",
                                    Text = "✍️Actualizar"
                                },
                                new Entry._List._Options
                                {
                                    Value = "Eliminar",
                                    Text = "🗑️Eliminar"
                                }
                            }
                        }
                    };
                    // The current name is HTML-encoded before being placed in the message; for
                    // example "Ana & Luis" is sent as "Ana &amp; Luis".
                    Answers.Add(new Return.Message
                    {
                        Text = new Return.Message._Text
                        {
                            Text = $"Actualmente tiene este nombre {System.Net.WebUtility.HtmlEncode(Residente.Nombre)}, que opcion te interesa"
                        }
                    });
                    Response_Api.Answers = Answers;
                    Response_Api.Parameters = new Return.Options
                    {
                        Status = 4
                    };
                    return Ok(Response_Api);



                }
                else if (Body.Status == 4)
                {
                    // Step 4 compares with the option values exactly and is case-sensitive, so
                    // "actualizar" in lower case falls to the else branch.
                    if (Body.Text == "Actualizar")
                    {
                        // A free-text input; step 5 takes whatever text comes back as the new
                        // name.
                        Response_Api.Question = new Entry
                        {
                            Input = new Entry._Input
                            {
                                Text = new Entry._Input._Text
                                {
                                    Placeholder = "Ejemplo Carlos Ruiz Torres"
                                }
                            }
                        };
                        Answers.Add(new Return.Message
                        {
                            Text = new Return.Message._Text
                            {
                                Text = "Enviame porfavor el nuevo numero para asignar al residente"
                            }
                        });
                        Response_Api.Answers = Answers;
                        Response_Api.Parameters = new Return.Options
                        {
                            Status = 5
                        };
                        return Ok(Response_Api);
                    }
                    else if (Body.Text == "Eliminar")
                    {
                        // The confirmation options are built in the shared list. Step 6 treats
                        // only an exact "Si" as confirmation.
                        Options.Add(new Entry._List._Options
                            {
                                Value = "Si"
                            });

                            Options.Add(new Entry._List._Options
                            {
                                Value = "No"
                            });
                        Response_Api.Question = new Entry
                        {
                            List = new Entry._List
                            {
                                Options = Options
                            }
                        };
                        Answers.Add(new Return.Message
                        {
                            Text = new Return.Message._Text
                            {
                                Text = "⚠️Esta seguro de eliminar el nombre del residente seleccionado?"
                            }
                        });
                        Response_Api.Answers = Answers;
                        Response_Api.Parameters = new Return.Options
                        {
                            Status = 6
                        };
                        return Ok(Response_Api);
                    }
                    else
                    {
                        // Any other reply gets a warning and the same two-option menu, and the
                        // flow stays at step 4.
                        Answers.Add(new Return.Message
                        {
                            Text = new Return.Message._Text
                            {
                                Text = "⚠️No selecciono ninguna opcion valida, que opcion buscas?"
                            }
                        });
                        Response_Api.Question = new Entry
                        {
                            List = new Entry._List
                            {
                                Options = new List<Entry._List._Options>
                                {

                                    new Entry._List._Options
                                    {
                                        Value = "Actualizar",
                                        Text = "✍️Actualizar"
                                    },
                                    new Entry._List._Options
                                    {
                                        Value = "Eliminar",
                                        Text = "🗑️Eliminar"
                                    }
                                }
                            }
                        };
                        Response_Api.Answers = Answers;
                        Response_Api.Parameters = new Return.Options
                        {
                            Status = 4
                        };
                        return Ok(Response_Api);
                    }

                }
                else if(Body.Status == 5)
                {
                    // Step 5: all three saved choices are read back to find the resident again.
                    // The "Residente" row still holds the name chosen in step 3, which is how the
                    // row is found before it is renamed.
                    var Save_Residente = await db.T_Variables.Where(u => u.Flow == "Actualizar_Nombre_Residente" && u.Chat == Body.Chatusername && u.User == Body.Username && u.Name == "Residente").FirstOrDefaultAsync();
                    var Save_Casa = await db.T_Variables.Where(u => u.Flow == "Actualizar_Nombre_Residente" && u.Chat == Body.Chatusername && u.User == Body.Username && u.Name == "Casa").FirstOrDefaultAsync();
                    var Save_Calle = await db.T_Variables.Where(u => u.Flow == "Actualizar_Nombre_Residente" && u.Chat == Body.Chatusername && u.User == Body.Username && u.Name == "Calle").FirstOrDefaultAsync();
                    var Domicilio = await db.T_Domicilios.Where(U => U.Calle == Save_Calle.Text && U.Casa == Save_Casa.Text).FirstOrDefaultAsync();
                    var Residente = await db.T_Domicilios_Residentes.Where(u => u.Domicilio_ID == Domicilio.ID && u.Nombre == Save_Residente.Text).FirstOrDefaultAsync();

                    // Body.Text is stored as the new name exactly as received. After this, the
                    // saved "Residente" variable keeps the old name until step 3 runs again.
                    Residente.Nombre = Body.Text;
                    await db.SaveChangesAsync();
                    // After saving, a Si/No question is routed to step 7 to restart with another
                    // resident or finish.
                    Response_Api.Question = new Entry
                    {
                        List = new Entry._List
                        {
                            Options = new List<Entry._List._Options>
                            {
                                new Entry._List._Options
                                {
                                    Value = "Si"
                                },
                                new Entry._List._Options
                                {
                                  Value = "No"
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
                else if(Body.Status == 6)
                {
                    // Step 6: only an exact "Si" clears the name. Any other reply, "No" included,
                    // takes the else branch and writes nothing.
                    if(Body.Text == "Si")
                    {
                        var Save_Casa = await db.T_Variables.Where(u => u.Flow == "Actualizar_Nombre_Residente" && u.Chat == Body.Chatusername && u.User == Body.Username && u.Name == "Casa").FirstOrDefaultAsync();
                        var Save_Calle = await db.T_Variables.Where(u => u.Flow == "Actualizar_Nombre_Residente" && u.Chat == Body.Chatusername && u.User == Body.Username && u.Name == "Calle").FirstOrDefaultAsync();
                        var Domicilio = await db.T_Domicilios.Where(U => U.Calle == Save_Calle.Text && U.Casa == Save_Casa.Text).FirstOrDefaultAsync();
                        var Save_Residente = await db.T_Variables.Where(u => u.Flow == "Actualizar_Nombre_Residente" && u.Chat == Body.Chatusername && u.User == Body.Username && u.Name == "Residente").FirstOrDefaultAsync();
                        var Residente = await db.T_Domicilios_Residentes.Where(u => u.Domicilio_ID == Domicilio.ID && u.Nombre == Save_Residente.Text).FirstOrDefaultAsync();
                        // Only the name is cleared. The resident row stays linked to the address.
                        Residente.Nombre = null;
                        await db.SaveChangesAsync();
                        Response_Api.Question = new Entry
                        {
                            List = new Entry._List
                            {
                                Options = new List<Entry._List._Options>
                                {
                                    new Entry._List._Options
                                    {
                                        Value = "Si"
                                    },
                                    new Entry._List._Options
                                    {
                                        Value = "No"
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
                    else
                    {
                        // Nothing is written here. The user gets the same Si/No follow-up as on
                        // success, with a message saying no change was saved.
                        Response_Api.Question = new Entry
                        {
                            List = new Entry._List
                            {
                                Options = new List<Entry._List._Options>
                                {
                                    new Entry._List._Options
                                    {
                                        Value = "Si"
                                    },
                                    new Entry._List._Options
                                    {
                                        Value = "No"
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
                    

                }
                else if (Body.Status == 7)
                {
                    // Step 7: "Si" restarts at the street list, built the same way as in step 0.
                    // The saved variables are kept and overwritten as new choices are made.
                    if (Body.Text == "Si")
                    {
                        List<string> Calles_Options = await db.T_Domicilios.Select(u => u.Calle).Distinct().OrderBy(u => u).ToListAsync();
                        List<string> Current_Numbers = Calles_Options.Where(item => int.TryParse(item, out _)).OrderBy(item => int.Parse(item)).ToList();
                        List<string> Non_Numeric = Calles_Options.Where(item => !int.TryParse(item, out _)).ToList();
                        List<string> Current_List = Current_Numbers.Concat(Non_Numeric).ToList();
                        foreach (string item in Current_List)
                        {
                            Options.Add(new Entry._List._Options { Value = item });
                        }
                        Response_Api.Question = new Entry
                        {
                            List = new Entry._List
                            {
                                Options = Options
                            }
                        };
                        Answers.Add(new Return.Message
                        {
                            Text = new Return.Message._Text
                            {
                                Text = "Selecciona la calle"
                            }
                        });
                        Response_Api.Answers = Answers;
                        Response_Api.Parameters = new Return.Options
                        {
                            Status = 1
                        };
                        return Ok(Response_Api);

                    }
                    else
                    {
                        // Any reply other than "Si" closes the flow with Status -1.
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

                }
                else
                {
                    // A step number outside 0 to 7 ends the flow in the same way as declining in
                    // step 7.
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
            }
            catch (Exception ex)
            {
                // The exception message is added to the user-facing text, followed by the closing
                // message. Status -1 then ends the conversation, so a failure at any step is not
                // retried.
                Answers.Add(new Return.Message
                {
                    Text = new Return.Message._Text
                    {
                        Text = "Ocurrio un error en el flujo " + ex.Message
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
                return Ok(Response_Api);
            }            
        }
    }

}
