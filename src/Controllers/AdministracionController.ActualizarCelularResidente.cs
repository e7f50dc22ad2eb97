/*
 * Runs a multi-step chat conversation that lets a user pick a street, then a house, then one of
 * that house's residents, and then set, replace or clear that resident's cell number. Each request
 * carries a step number in Body.Status, and each reply names the next step in Parameters.Status,
 * so the client has to echo that value back for the conversation to advance. The street, house and
 * resident choices are stored in T_Variables rows keyed by chat, user, a fixed flow name and a
 * variable name. Later steps read those rows back instead of receiving the choices again. A reply
 * status of -1 ends the conversation, and any exception also ends it with an error message.
 */
using System.Net.Mail;
using System.Security.Claims;
using Fraccionamiento.Classes;
using Fraccionamiento.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using QRCoder;
using SkiaSharp;

namespace Fraccionamiento.Controllers
{
    public partial class AdministracionController : ControllerBase
    {

        /// <summary>
        /// Handles one turn of the conversation and always answers HTTP 200, including on errors.
        /// Body.Text holds the user's answer to the previous question, and the Question, Answers
        /// and Parameters.Status fields of the reply describe what to show next and which step to
        /// expect.
        /// </summary>
        [HttpPost("[action]")]
        public async Task<ActionResult> ActualizarCelularResidente([FromBody] Classes.Message Body)
        {

            // Reply envelope filled by whichever branch runs. Its Question is left null in
            // branches that only send text, so the client shows no selectable list for those.
            Classes.Return Response_Api = new Classes.Return();
            // Chat messages sent back in this turn, in order. Only the catch block adds more than
            // one.
            List<Classes.Return.Message> Answers = new List<Classes.Return.Message>();
            // Selectable options shared by the branches. Each branch that uses this list fills it
            // once for its own question before returning, so entries never mix between steps.
            List<Classes.Return.Entry._List._Options> Options = new List<Classes.Return.Entry._List._Options>();

            // Any exception in the steps below, including a failed lookup or save, falls through
            // to the catch block, which reports the error and ends the flow.
            try
            {
                // Step 0 opens the flow by offering every distinct street. Step 7 repeats the same
                // listing when the user asks to update another resident.
                if (Body.Status == 0)
                {
                    //Obtenemos todas las calles
                    List<string> Calles = await db.T_Domicilios
                        .Select(u => u.Calle)
                        .Distinct()
                        .OrderBy(u => u)
                        .ToListAsync();

                    // Streets that parse as an int go into the first list and all others into the
                    // second. Values outside the int range count as text, so they sort with the
                    // names.
                    List<string> valoresEnteros = Calles.Where(item => int.TryParse(item, out _)).ToList();
                    List<string> valoresCadenas = Calles.Where(item => !int.TryParse(item, out _)).ToList();

                    // Numeric street names are re-sorted by their integer value. The database
                    // orders them as strings, which would put "10" before "2". For example,
                    // "10","2","A","Norte" from the database becomes "2","10" followed by
                    // "A","Norte".
                    valoresEnteros = valoresEnteros.OrderBy(item => int.Parse(item)).ToList();

                    // Numeric streets come first in numeric order, followed by non-numeric ones in
                    // the order the database returned them.
                    List<string> listaOrdenada = valoresEnteros.Concat(valoresCadenas).ToList();


                    // Each street string becomes both the option value and what the user picks.
                    // The text sent back at step 1 is therefore expected to match a
                    // T_Domicilios.Calle exactly.
                    foreach (var Registro in listaOrdenada)
                    {
                        Options.Add(new Classes.Return.Entry._List._Options()
                        {
                            Value = Registro
                        });
                    }

                    //Mandamos la pregunta de la calle
                    Response_Api.Question = new Classes.Return.Entry()
                    {
                        List = new Classes.Return.Entry._List()
                        {
                            Options = Options
                        }
                    };



                    // Prompt sent alongside the street list.
                    Answers.Add(new Classes.Return.Message()
                    {
                        Text = new Classes.Return.Message._Text()
                        {
                            Text = "Selecciona la calle"
                        }
                    });

                    //Agregamos los mensajes
                    Response_Api.Answers = Answers;


                    // Tells the client that the next answer is the chosen street, which is handled
                    // by step 1.
                    Response_Api.Parameters = new Classes.Return.Options()
                    {
                        Status = 1
                    };

                    return Ok(Response_Api);
                }
                else if (Body.Status == 1)
                {
                    // Step 1 stores the chosen street as the "Calle" variable for this chat and
                    // user. Steps 2, 3, 5 and 6 later read it back.
                    var Variable = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Actualizar_Celular_Residente" && u.Name == "Calle" && u.User == Body.Username).FirstOrDefaultAsync();

                    // Upsert: the first time a variable is seen in this chat, a row is created. On
                    // repeated passes, for example after answering "Si" at step 7, the existing
                    // row is overwritten instead of duplicated.
                    if (Variable == null)
                    {
                        Variable = new T_Variables()
                        {
                            Chat = Body.Chatusername,
                            Flow = "Actualizar_Celular_Residente",
                            Name = "Calle",
                            User = Body.Username,
                            Text = Body.Text
                        };
                        // The new row is only tracked here and is written by the SaveChangesAsync
                        // below.
                        db.T_Variables.Add(Variable);
                    }
                    else
                    {
                        // Overwrites the value from an earlier pass through the flow.
                        Variable.Text = Body.Text;
                    }

                    // Persists the street before moving on, so the next request can read it back
                    // from T_Variables.
                    await db.SaveChangesAsync();

                    //Obtenemos todas las casas
                    List<string> Casas = await db.T_Domicilios.Where(u => u.Calle == Body.Text).Select(u => u.Casa).Distinct().OrderBy(u => u).ToListAsync();

                    // Houses go through the same split as streets: integer-like values first in
                    // numeric order, then the rest in database order. For example, "12","3","3A"
                    // becomes "3","12","3A".
                    List<string> valoresEnteros = Casas.Where(item => int.TryParse(item, out _)).ToList();
                    List<string> valoresCadenas = Casas.Where(item => !int.TryParse(item, out _)).ToList();

                    // Needed because the database ordering is textual, which would place "12"
                    // before "3".
                    valoresEnteros = valoresEnteros.OrderBy(item => int.Parse(item)).ToList();

                    List<string> listaOrdenada = valoresEnteros.Concat(valoresCadenas).ToList();

                    // The house list is filtered by the text just received. If that text matches
                    // no street, the list is empty and the user gets no options.
                    foreach (var Registro in listaOrdenada)
                    {
                        Options.Add(new Classes.Return.Entry._List._Options()
                        {
                            Value = Registro
                        });
                    }

                    //Mandamos la pregunta de la casa
                    Response_Api.Question = new Classes.Return.Entry()
                    {
                        List = new Classes.Return.Entry._List()
                        {
                            Options = Options
                        }
                    };


                    Answers.Add(new Classes.Return.Message()
                    {
                        Text = new Classes.Return.Message._Text()
                        {
                            Text = "Selecciona el domicilio"
                        }
                    });

                    //Agregamos los mensajes
                    Response_Api.Answers = Answers;


                    // Next answer is the chosen house, which is handled by step 2.
                    Response_Api.Parameters = new Classes.Return.Options()
                    {
                        Status = 2
                    };

                    return Ok(Response_Api);
                }
                else if (Body.Status == 2)
                {
                    // Step 2 stores the chosen house as the "Casa" variable using the same upsert
                    // pattern as the street.
                    var Variable = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Actualizar_Celular_Residente" && u.Name == "Casa" && u.User == Body.Username).FirstOrDefaultAsync();

                    if (Variable == null)
                    {
                        Variable = new T_Variables()
                        {
                            Chat = Body.Chatusername,
                            Flow = "Actualizar_Celular_Residente",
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

                    // Reads back the street saved at step 1. This step depends on step 1 having
                    // run for the same chat and user.
                    var Calle = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Actualizar_Celular_Residente" && u.Name == "Calle" && u.User == Body.Username).FirstOrDefaultAsync();

                    // Resolves the address from street plus house. If several rows share both
                    // values, FirstOrDefaultAsync returns only the first.
                    var Domicilio = await db.T_Domicilios.Where(U => U.Calle == Calle.Text && U.Casa == Variable.Text).FirstOrDefaultAsync();

                    // No matching address: the user is asked for the house again. No option list
                    // is attached, and the status stays at 2, so the next text is treated as
                    // another house.
                    if (Domicilio == null)
                    {
                        Answers.Add(new Classes.Return.Message() { Text = new Classes.Return.Message._Text() { Text = "⚠️No se encontro el domicilio, selecciona el domicilio" } });
                        Response_Api.Answers = Answers;
                        Response_Api.Parameters = new Classes.Return.Options() { Status = 2 };
                        return Ok(Response_Api);
                    }

                    // Loads every resident linked to the resolved address by its ID.
                    var Residentes = await db.T_Domicilios_Residentes.Where(u => u.Domicilio_ID == Domicilio.ID).ToListAsync();

                    // An address without residents cannot continue. The user is offered Si/No, and
                    // step 7 either restarts at the street list or ends the flow.
                    if (Residentes.Count == 0)
                    {
                        Response_Api.Question = new Classes.Return.Entry()
                        {
                            List = new Classes.Return.Entry._List()
                            {
                                Options = new List<Classes.Return.Entry._List._Options>
                                {
                                    new Classes.Return.Entry._List._Options
                                    {
                                        Value = "Si"
                                    },
                                    new Classes.Return.Entry._List._Options
                                    {
                                        Value = "No"
                                    }
                                }
                            }
                        };


                        Answers.Add(new Classes.Return.Message()
                        {
                            Text = new Classes.Return.Message._Text()
                            {
                                Text = "⚠️El domicilio no cuenta con residentes⚠️, es necesario agregarlo y asignarlo al domicilio primero, te gustaria actualizar otro domicilio?"
                            }
                        });

                        //Agregamos los mensajes
                        Response_Api.Answers = Answers;

                        // Step 7 interprets the Si/No answer to this question.
                        Response_Api.Parameters = new Classes.Return.Options()
                        {
                            Status = 7
                        };

                        return Ok(Response_Api);
                    }

                    // Residents are offered by name only. Step 3 finds the resident again by name
                    // within this address, so two residents with the same name at one address
                    // resolve to the first match.
                    foreach (var Residente in Residentes)
                    {
                        Options.Add(new Classes.Return.Entry._List._Options
                        {
                            Value = Residente.Nombre
                        });
                    }

                    // The resident list replaces any earlier question. Options here holds only
                    // resident names.
                    Response_Api.Question = new Classes.Return.Entry()
                    {
                        List = new Classes.Return.Entry._List()
                        {
                            Options = Options
                        }
                    };


                    Answers.Add(new Classes.Return.Message()
                    {
                        Text = new Classes.Return.Message._Text()
                        {
                            Text = "Cual es el residente que buscas actualizar?"
                        }
                    });

                    //Agregamos los mensajes
                    Response_Api.Answers = Answers;


                    // Next answer is the chosen resident's name, which is handled by step 3.
                    Response_Api.Parameters = new Classes.Return.Options()
                    {
                        Status = 3
                    };

                    return Ok(Response_Api);
                }
                else if (Body.Status == 3)
                {
                    // Step 3 stores the chosen resident name as the "Residente" variable with the
                    // same upsert as the earlier steps.
                    var Variable = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Actualizar_Celular_Residente" && u.Name == "Residente" && u.User == Body.Username).FirstOrDefaultAsync();

                    if (Variable == null)
                    {
                        Variable = new T_Variables()
                        {
                            Chat = Body.Chatusername,
                            Flow = "Actualizar_Celular_Residente",
                            Name = "Residente",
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

                    // Reads back the house and street stored at steps 2 and 1 to rebuild the
                    // address, because the request itself only carries the resident name.
                    var Casa = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Actualizar_Celular_Residente" && u.Name == "Casa" && u.User == Body.Username).FirstOrDefaultAsync();

                    var Calle = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Actualizar_Celular_Residente" && u.Name == "Calle" && u.User == Body.Username).FirstOrDefaultAsync();

                    // Same address lookup as at step 2, repeated because no state survives between
                    // requests except the stored variables.
                    var Domicilio = await db.T_Domicilios.Where(U => U.Calle == Calle.Text && U.Casa == Casa.Text).FirstOrDefaultAsync();

                    // Looks up the resident by address ID and the name just received, so only
                    // residents of that address can match.
                    var Residente = await db.T_Domicilios_Residentes.Where(u => u.Domicilio_ID == Domicilio.ID && u.Nombre == Variable.Text).FirstOrDefaultAsync();

                    // Unknown name: the user is asked again with no list attached, and the status
                    // stays at 3.
                    if (Residente == null)
                    {
                        Answers.Add(new Classes.Return.Message() { Text = new Classes.Return.Message._Text() { Text = "⚠️No se encontro el residente, selecciona el residente" } });
                        Response_Api.Answers = Answers;
                        Response_Api.Parameters = new Classes.Return.Options() { Status = 3 };
                        return Ok(Response_Api);
                    }

                    // A resident with no number skips the update/delete choice and goes straight
                    // to asking for a number, at step 5.
                    if (Residente.Celular == null)
                    {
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


                        Answers.Add(new Classes.Return.Message()
                        {
                            Text = new Classes.Return.Message._Text()
                            {
                                Text = "⚠️Actualmente no tiene celular⚠️, enviame el numero para asignar porfavor"
                            }
                        });

                        //Agregamos los mensajes
                        Response_Api.Answers = Answers;


                        // Jumps to step 5, which saves whatever text arrives next as the new
                        // number.
                        Response_Api.Parameters = new Classes.Return.Options()
                        {
                            Status = 5
                        };

                        return Ok(Response_Api);
                    }

                    // A resident with an existing number is offered two actions. Value is what the
                    // client sends back and is compared literally at step 4, while Text is only
                    // the label shown.
                    Response_Api.Question = new Classes.Return.Entry()
                    {
                        List = new Classes.Return.Entry._List()
                        {
                            Options = new List<Classes.Return.Entry._List._Options>
                                {
                                    new Classes.Return.Entry._List._Options
                                    {
                                        Value = "Actualizar",
                                        Text = "✍️Actualizar"
                                    },
                                    new Classes.Return.Entry._List._Options
                                    {
                                        Value = "Eliminar",
                                        Text = "🗑️Eliminar"
                                    }
                                }
                        }
                    };


                    // The current number is HTML-encoded before it is placed in the message, so
                    // characters such as < or & appear as entities in the text.
                    Answers.Add(new Classes.Return.Message()
                    {
                        Text = new Classes.Return.Message._Text()
                        {
                            Text = "Actualmente tiene este numero " + System.Net.WebUtility.HtmlEncode(Residente.Celular) + ", que opcion te interesa"
                        }
                    });

                    //Agregamos los mensajes
                    Response_Api.Answers = Answers;


                    // Step 4 receives "Actualizar" or "Eliminar".
                    Response_Api.Parameters = new Classes.Return.Options()
                    {
                        Status = 4
                    };

                    return Ok(Response_Api);
                }
                else if (Body.Status == 4)
                {
                    // The comparison is exact and case-sensitive against the option values sent at
                    // step 3.
                    if (Body.Text == "Actualizar")
                    {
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


                        Answers.Add(new Classes.Return.Message()
                        {
                            Text = new Classes.Return.Message._Text()
                            {
                                Text = "Enviame porfavor el nuevo numero para asignar al domicilio"
                            }
                        });

                        //Agregamos los mensajes
                        Response_Api.Answers = Answers;


                        Response_Api.Parameters = new Classes.Return.Options()
                        {
                            Status = 5
                        };

                        return Ok(Response_Api);
                    }
                    else if (Body.Text == "Eliminar")
                    {
                        // Confirmation options for deleting. Step 6 treats only an exact "Si" as
                        // yes.
                        Options.Add(new Classes.Return.Entry._List._Options
                        {
                            Value = "Si"
                        });
                        Options.Add(new Classes.Return.Entry._List._Options
                        {
                            Value = "No"
                        });

                        Response_Api.Question = new Classes.Return.Entry()
                        {
                            List = new Classes.Return.Entry._List()
                            {
                                Options = Options
                            }
                        };


                        Answers.Add(new Classes.Return.Message()
                        {
                            Text = new Classes.Return.Message._Text()
                            {
                                Text = "⚠️Esta seguro de eliminar el numero del residente seleccionado?"
                            }
                        });

                        //Agregamos los mensajes
                        Response_Api.Answers = Answers;


                        // Step 6 either clears the number or leaves it unchanged.
                        Response_Api.Parameters = new Classes.Return.Options()
                        {
                            Status = 6
                        };

                        return Ok(Response_Api);
                    }
                    else
                    {
                        // Any other text repeats the same two options and keeps the status at 4,
                        // so the user stays on this question until a valid value arrives.
                        Answers.Add(new Classes.Return.Message()
                        {
                            Text = new Classes.Return.Message._Text()
                            {
                                Text = "⚠️No selecciono ninguna opcion valida, que opcion buscas?"
                            }
                        });

                        // Same option values as at step 3, so step 4 can match them again.
                        Response_Api.Question = new Classes.Return.Entry()
                        {
                            List = new Classes.Return.Entry._List()
                            {
                                Options = new List<Classes.Return.Entry._List._Options>
                                {
                                    new Classes.Return.Entry._List._Options
                                    {
                                        Value = "Actualizar",
                                        Text = "✍️Actualizar"
                                    },
                                    new Classes.Return.Entry._List._Options
                                    {
                                        Value = "Eliminar",
                                        Text = "🗑️Eliminar"
                                    }
                                }
                            }
                        };

                        //Agregamos los mensajes
                        Response_Api.Answers = Answers;


                        // Status stays at 4 so the retry is handled by this same branch.
                        Response_Api.Parameters = new Classes.Return.Options()
                        {
                            Status = 4
                        };

                        return Ok(Response_Api);
                    }
                }
                else if (Body.Status == 5)
                {
                    // Step 5 is reached from step 3 (no number yet) or step 4 ("Actualizar"). It
                    // rebuilds the resident from the three stored variables rather than from the
                    // request.
                    var ResidenteVariable = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Actualizar_Celular_Residente" && u.Name == "Residente" && u.User == Body.Username).FirstOrDefaultAsync();
                    var Casa = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Actualizar_Celular_Residente" && u.Name == "Casa" && u.User == Body.Username).FirstOrDefaultAsync();

                    var Calle = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Actualizar_Celular_Residente" && u.Name == "Calle" && u.User == Body.Username).FirstOrDefaultAsync();

                    // Resolves the address from the stored street and house in the same way as at
                    // steps 2 and 3.
                    var Domicilio = await db.T_Domicilios.Where(U => U.Calle == Calle.Text && U.Casa == Casa.Text).FirstOrDefaultAsync();

                    // Finds the resident by address and the stored name. It relies on steps 1 to 3
                    // having stored all three variables for this chat and user.
                    var Residente = await db.T_Domicilios_Residentes.Where(u => u.Domicilio_ID == Domicilio.ID && u.Nombre == ResidenteVariable.Text).FirstOrDefaultAsync();

                    // Stores the text exactly as received as the new number, with no reformatting.
                    Residente.Celular = Body.Text;

                    // The tracked resident entity is saved here, which writes the changed Celular.
                    await db.SaveChangesAsync();

                    Response_Api.Question = new Classes.Return.Entry()
                    {
                        List = new Classes.Return.Entry._List()
                        {
                            Options = new List<Classes.Return.Entry._List._Options>
                                {
                                    new Classes.Return.Entry._List._Options
                                    {
                                        Value = "Si"
                                    },
                                    new Classes.Return.Entry._List._Options
                                    {
                                        Value = "No"
                                    }
                                }
                        }
                    };


                    Answers.Add(new Classes.Return.Message()
                    {
                        Text = new Classes.Return.Message._Text()
                        {
                            Text = "✅Los cambios fueron guardados con exito✅, le gustaria actualizar otro usuario?"
                        }
                    });

                    //Agregamos los mensajes
                    Response_Api.Answers = Answers;


                    // Step 7 decides between restarting the flow and ending it.
                    Response_Api.Parameters = new Classes.Return.Options()
                    {
                        Status = 7
                    };

                    return Ok(Response_Api);
                }
                else if (Body.Status == 6)
                {
                    // Only an exact "Si" clears the number. Any other answer goes to the branch
                    // below, which saves nothing.
                    if (Body.Text == "Si")
                    {
                        var Casa = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Actualizar_Celular_Residente" && u.Name == "Casa" && u.User == Body.Username).FirstOrDefaultAsync();

                        var Calle = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Actualizar_Celular_Residente" && u.Name == "Calle" && u.User == Body.Username).FirstOrDefaultAsync();

                        // The resident is rebuilt from the stored street, house and name, in the
                        // same order of lookups as at step 5.
                        var Domicilio = await db.T_Domicilios.Where(U => U.Calle == Calle.Text && U.Casa == Casa.Text).FirstOrDefaultAsync();

                        var ResidenteVariable = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Actualizar_Celular_Residente" && u.Name == "Residente" && u.User == Body.Username).FirstOrDefaultAsync();

                        var Residente = await db.T_Domicilios_Residentes.Where(u => u.Domicilio_ID == Domicilio.ID && u.Nombre == ResidenteVariable.Text).FirstOrDefaultAsync();

                        // Clears the number by setting it to null, so the next pass through step 3
                        // takes the "no number" path.
                        Residente.Celular = null;

                        await db.SaveChangesAsync();

                        Response_Api.Question = new Classes.Return.Entry()
                        {
                            List = new Classes.Return.Entry._List()
                            {
                                Options = new List<Classes.Return.Entry._List._Options>
                                {
                                    new Classes.Return.Entry._List._Options
                                    {
                                        Value = "Si"
                                    },
                                    new Classes.Return.Entry._List._Options
                                    {
                                        Value = "No"
                                    }
                                }
                            }
                        };


                        Answers.Add(new Classes.Return.Message()
                        {
                            Text = new Classes.Return.Message._Text()
                            {
                                Text = "✅Los cambios fueron guardados con exito✅, le gustaria actualizar otro usuario?"
                            }
                        });

                        //Agregamos los mensajes
                        Response_Api.Answers = Answers;


                        Response_Api.Parameters = new Classes.Return.Options()
                        {
                            Status = 7
                        };

                        return Ok(Response_Api);
                    }
                    else
                    {
                        // Declining still offers Si/No and leads to step 7, so a cancelled
                        // deletion ends the same way as a completed one.
                        Response_Api.Question = new Classes.Return.Entry()
                        {
                            List = new Classes.Return.Entry._List()
                            {
                                Options = new List<Classes.Return.Entry._List._Options>
                                {
                                    new Classes.Return.Entry._List._Options
                                    {
                                        Value = "Si"
                                    },
                                    new Classes.Return.Entry._List._Options
                                    {
                                        Value = "No"
                                    }
                                }
                            }
                        };


                        // Tells the user nothing was saved. The database was not touched in this
                        // branch.
                        Answers.Add(new Classes.Return.Message()
                        {
                            Text = new Classes.Return.Message._Text()
                            {
                                Text = "🤐Los cambios no se guardaron, le gustaria actualizar otro usuario?"
                            }
                        });

                        //Agregamos los mensajes
                        Response_Api.Answers = Answers;


                        // Step 7 handles the answer to "update another one?".
                        Response_Api.Parameters = new Classes.Return.Options()
                        {
                            Status = 7
                        };

                        return Ok(Response_Api);
                    }
                }
                else if (Body.Status == 7)
                {
                    // "Si" restarts at the street list. The stored variables are not deleted here;
                    // steps 1 to 3 overwrite them as the user picks again.
                    if (Body.Text == "Si")
                    {
                        //Obtenemos todas las calles
                        List<string> Calles = await db.T_Domicilios
                            .Select(u => u.Calle)
                            .Distinct()
                            .OrderBy(u => u)
                            .ToListAsync();

                        // Same integer-first split as at step 0, so the restarted street list is
                        // ordered identically.
                        List<string> valoresEnteros = Calles.Where(item => int.TryParse(item, out _)).ToList();
                        List<string> valoresCadenas = Calles.Where(item => !int.TryParse(item, out _)).ToList();

                        // Numeric street names are reordered by value again, for example "10"
                        // after "2".
                        valoresEnteros = valoresEnteros.OrderBy(item => int.Parse(item)).ToList();

                        List<string> listaOrdenada = valoresEnteros.Concat(valoresCadenas).ToList();

                        foreach (var Registro in listaOrdenada)
                        {
                            Options.Add(new Classes.Return.Entry._List._Options()
                            {
                                Value = Registro
                            });
                        }

                        //Mandamos la pregunta de la calle
                        Response_Api.Question = new Classes.Return.Entry()
                        {
                            List = new Classes.Return.Entry._List()
                            {
                                Options = Options
                            }
                        };



                        Answers.Add(new Classes.Return.Message()
                        {
                            Text = new Classes.Return.Message._Text()
                            {
                                Text = "Selecciona la calle"
                            }
                        });

                        //Agregamos los mensajes
                        Response_Api.Answers = Answers;


                        Response_Api.Parameters = new Classes.Return.Options()
                        {
                            Status = 1
                        };

                        return Ok(Response_Api);
                    }
                    else
                    {
                        // Any answer other than "Si" ends the conversation.
                        Answers.Add(new Classes.Return.Message()
                        {
                            Text = new Classes.Return.Message._Text()
                            {
                                Text = "Flujo terminado"
                            }
                        });

                        // Status -1 marks the flow as finished for the client.
                        Response_Api.Parameters = new Classes.Return.Options()
                        {
                            Status = -1
                        };

                        Response_Api.Answers = Answers;

                        return Ok(Response_Api);
                    }
                }
                else
                {
                    // Any step number outside 0 to 7, including an echoed -1, ends the flow
                    // instead of raising an error.
                    Answers.Add(new Classes.Return.Message()
                    {
                        Text = new Classes.Return.Message._Text()
                        {
                            Text = "Flujo terminado"
                        }
                    });

                    // Same terminal status as the normal ending at step 7.
                    Response_Api.Parameters = new Classes.Return.Options()
                    {
                        Status = -1
                    };

                    Response_Api.Answers = Answers;

                    return Ok(Response_Api);
                }

            }
            catch (Exception ex)
            {
                // The exception message is added to the chat reply so the user sees what failed,
                // for example a null reference when a stored variable or address is missing.
                Answers.Add(new Classes.Return.Message()
                {
                    Text = new Classes.Return.Message._Text()
                    {
                        Text = "Ocurrio un error en el flujo " + ex.Message
                    }
                });
                Answers.Add(new Classes.Return.Message()
                {
                    Text = new Classes.Return.Message._Text()
                    {
                        Text = "Flujo terminado"
                    }
                });
                // An error always ends the flow with -1, so the user has to start again from step
                // 0.
                Response_Api.Parameters = new Classes.Return.Options()
                {
                    Status = -1
                };
                Response_Api.Answers = Answers;
                // Errors still return HTTP 200 with a chat payload, so the client handles them
                // like any other turn.
                return Ok(Response_Api);
            }
        }

    }
}
