/*
 * Runs a chat conversation, one request per step, that removes a resident from a home. Each POST
 * carries a Status that picks the step, and each response sets Parameters.Status to the step the
 * caller should send next; -1 ends the conversation. Nothing is held in memory between requests.
 * The chosen street, house and resident name are stored as T_Variables rows, keyed by chat, user,
 * flow name and variable name. Each row is written at the step that receives it and read back by
 * later steps. Steps 0 and 1 list streets and houses, step 2 lists residents, step 3 asks for
 * confirmation, step 4 deletes, and step 5 restarts or ends.
 */
using System.Data.Common;
using System.Text.Json;
using Fraccionamiento.Classes;
using Fraccionamiento.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Fraccionamiento.Controllers
{
    public partial class AdministracionController : ControllerBase
    {
        #region Eliminar_Residente

        /// <summary>
        /// The route segment is taken from the action name. Every path inside the try returns 200
        /// OK with a Return body, and so does the catch, so callers read the outcome from Answers
        /// and Parameters.Status, not from the HTTP code.
        /// </summary>
        [HttpPost("[action]")]
        public async Task<ActionResult> EliminarResidente([FromBody] Message Body)
        {

            // These are built fresh per request; Options is filled only by the steps that list
            // streets, houses or residents.
            Return Response_Api = new Return();
            List<Return.Message> Answers = new List<Return.Message>();
            List<Return.Entry._List._Options> Options = new List<Return.Entry._List._Options>();

            try
            {

                #region Status 0
                // The opening step uses no input from Body.Text; it only lists the distinct
                // streets found in T_Domicilios.
                if (Body.Status == 0)
                {
                    // The database sort is a string sort, so "10" comes before "2"; the lines
                    // below re-sort numeric streets by value.
                    var Calles = await db.T_Domicilios
                             .Select(u => u.Calle)
                             .Distinct()
                             .OrderBy(u => u)
                             .ToListAsync();


                    // Example: ["10","2","Norte"] gives numeric ["10","2"], then ["2","10"] after
                    // the next line. int.Parse cannot fail here, because every item already passed
                    // TryParse. Digit strings too large for an int fail TryParse and fall into the
                    // non-numeric group.
                    var numericItems = Calles.Where(item => int.TryParse(item, out _)).ToList();
                    numericItems = numericItems.OrderBy(item => int.Parse(item)).ToList();


                    // Filtrar elementos no numéricos
                    var nonNumericItems = Calles.Where(item => !int.TryParse(item, out _)).ToList();


                    // Numbers come first in numeric order, then the other names in the database's
                    // string order. The example above yields ["2","10","Norte"].
                    List<string> MergedList = numericItems.Concat(nonNumericItems).ToList();


                    foreach (var item in MergedList)
                    {
                        Options.Add(new Return.Entry._List._Options() { Value = item });
                    }

                    // The options go in Question.List so the chat can show them as choices; the
                    // text in Answers is the prompt above them.
                    Response_Api.Question = new Return.Entry()
                    {
                        List = new Return.Entry._List()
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
                    // Status 1 tells the caller that the next request carries the chosen street in
                    // Body.Text.
                    Response_Api.Parameters = new Return.Options()
                    {
                        Status = 1
                    };

                    return Ok(Response_Api);
                }
                #endregion Status 0

                #region Status 1

                // Receives the street. It is stored before the houses are listed so that steps 2
                // to 4 can read it back.
                if (Body.Status == 1)
                {

                    // The row is identified by chat, flow, variable name and user together;
                    // FirstOrDefault takes the first row if duplicates exist.
                    var Calle = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Eliminar_Residente" && u.Name == "Calle" && u.User == Body.Username).FirstOrDefaultAsync();


                    // This is an upsert: a new row on the first pass, an overwrite on later
                    // passes, such as after step 5 restarts the flow.
                    if (Calle == null)
                    {
                        Calle = new T_Variables()
                        {
                            Chat = Body.Chatusername,
                            Flow = "Eliminar_Residente",
                            Name = "Calle",
                            User = Body.Username,
                            Text = Body.Text,
                        };
                        db.T_Variables.Add(Calle);
                    }
                    else
                    {
                        Calle.Text = Body.Text;
                    }

                    // The save must happen here, because later requests only find the street
                    // through this table.
                    await db.SaveChangesAsync();

                    // The filter uses Body.Text directly. A street not present in T_Domicilios
                    // gives an empty option list but still moves on to Status 2.
                    var Casas = await db.T_Domicilios
                                .Where(u => u.Calle == Body.Text)
                             .Select(u => u.Casa)
                             .Distinct()
                             .OrderBy(u => u)
                             .ToListAsync();

                    // The house values get the same ordering as the streets: numeric values by
                    // number, then the rest.
                    var numericItems = Casas.Where(item => int.TryParse(item, out _)).ToList();
                    numericItems = numericItems.OrderBy(item => int.Parse(item)).ToList();


                    // Filtrar elementos no numéricos
                    var nonNumericItems = Casas.Where(item => !int.TryParse(item, out _)).ToList();


                    List<string> MergedList = numericItems.Concat(nonNumericItems).ToList();


                    foreach (var item in MergedList)
                    {
                        Options.Add(new Return.Entry._List._Options() { Value = item });
                    }

                    Response_Api.Question = new Return.Entry()
                    {
                        List = new Return.Entry._List()
                        {
                            Options = Options
                        }
                    };

                    Answers.Add(new Return.Message()
                    {
                        Text = new Return.Message._Text()
                        {
                            Text = "Selecciona el domicilio"
                        }
                    });

                    Response_Api.Answers = Answers;
                    // Status 2 tells the caller that the next request carries the chosen house.
                    Response_Api.Parameters = new Return.Options()
                    {
                        Status = 2
                    };

                    return Ok(Response_Api);
                }
                #endregion Status 1

                #region Status 2
                // Receives the house, stores it like the street, then resolves the home from both
                // stored values.
                if (Body.Status == 2)
                {
                    var Casa = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Eliminar_Residente" && u.Name == "Casa" && u.User == Body.Username).FirstOrDefaultAsync();


                    if (Casa == null)
                    {
                        Casa = new T_Variables()
                        {
                            Chat = Body.Chatusername,
                            Flow = "Eliminar_Residente",
                            Name = "Casa",
                            User = Body.Username,
                            Text = Body.Text,
                        };
                        db.T_Variables.Add(Casa);
                    }
                    else
                    {
                        Casa.Text = Body.Text;
                    }

                    await db.SaveChangesAsync();


                    // The street comes back from the row saved at step 1. If that row is missing,
                    // Calle.Text below throws, and the catch ends the flow.
                    var Calle = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Eliminar_Residente" && u.Name == "Calle" && u.User == Body.Username).FirstOrDefaultAsync();


                    // The home is matched on the exact street and house text; the first match is
                    // used if several rows share both.
                    var Domicilio = await db.T_Domicilios.Where(U => U.Calle == Calle.Text && U.Casa == Casa.Text).FirstOrDefaultAsync();

                    // On no match, the step repeats with Status 2 and no Question list, so the
                    // user has to type the house again.
                    if (Domicilio == null)
                    {
                        Answers.Add(new Return.Message() { Text = new Return.Message._Text() { Text = "⚠️No se encontro el domicilio, selecciona el domicilio" } });
                        Response_Api.Answers = Answers;
                        Response_Api.Parameters = new Return.Options() { Status = 2 };
                        return Ok(Response_Api);
                    }

                    // Residents belong to the home through Domicilio_ID.
                    var Residentes = await db.T_Domicilios_Residentes.Where(u => u.Domicilio_ID == Domicilio.ID).ToListAsync();

                    // With no residents there is nothing to delete, so the user is offered Si/No
                    // and sent to step 5, where "Si" restarts at the street list.
                    if (Residentes.Count == 0)
                    {
                        Response_Api.Question = new Return.Entry()
                        {
                            List = new Return.Entry._List()
                            {
                                Options = new List<Return.Entry._List._Options>
                            {

                                new Return.Entry._List._Options()
                                {
                                    Value = "Si"
                                },
                                new Return.Entry._List._Options()
                                {
                                    Value = "No"
                                }
                            }
                            }
                        };


                        Answers.Add(new Return.Message()
                        {
                            Text = new Return.Message._Text()
                            {
                                Text = $"⚠️El domicilio no cuenta con residentes⚠️, es necesario agregarlo y asignarlo al domicilio primero, te gustaria eliminar otro residente?"
                            }
                        });
                        Response_Api.Answers = Answers;
                        Response_Api.Parameters = new Return.Options()
                        {
                            Status = 5
                        };


                        return Ok(Response_Api);
                    }


                    // Residents are offered by name alone. Two residents with the same name show
                    // up twice, and steps 3 and 4 act on the first one the database returns.
                    foreach (var item in Residentes)
                    {
                        Options.Add(new Return.Entry._List._Options() { Value = item.Nombre });
                    }

                    Response_Api.Question = new Return.Entry()
                    {
                        List = new Return.Entry._List()
                        {
                            Options = Options
                        }
                    };

                    Answers.Add(new Return.Message()
                    {
                        Text = new Return.Message._Text()
                        {
                            Text = $"Cual es el residente que buscas eliminar?"
                        }
                    });
                    Response_Api.Answers = Answers;
                    // Status 3 tells the caller that the next request carries the chosen resident
                    // name.
                    Response_Api.Parameters = new Return.Options()
                    {
                        Status = 3
                    };


                    return Ok(Response_Api);
                }
                #endregion Status 2

                #region Status 3
                // Receives the resident name, stores it, and checks that it really belongs to the
                // stored home before asking for confirmation.
                if (Body.Status == 3)
                {
                    var Residente = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Eliminar_Residente" && u.Name == "Residente" && u.User == Body.Username).FirstOrDefaultAsync();


                    if (Residente == null)
                    {
                        Residente = new T_Variables()
                        {
                            Chat = Body.Chatusername,
                            Flow = "Eliminar_Residente",
                            Name = "Residente",
                            User = Body.Username,
                            Text = Body.Text,
                        };
                        db.T_Variables.Add(Residente);
                    }
                    else
                    {
                        Residente.Text = Body.Text;
                    }

                    await db.SaveChangesAsync();


                    // Street and house are read again from T_Variables and the home is resolved
                    // again, because nothing found at step 2 survives to this request.
                    var Casa = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Eliminar_Residente" && u.Name == "Casa" && u.User == Body.Username).FirstOrDefaultAsync();

                    var Calle = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Eliminar_Residente" && u.Name == "Calle" && u.User == Body.Username).FirstOrDefaultAsync();

                    var Domicilio = await db.T_Domicilios.Where(U => U.Calle == Calle.Text && U.Casa == Casa.Text).FirstOrDefaultAsync();

                    // If the home is no longer found, Domicilio.ID throws here and the catch ends
                    // the flow.
                    var ResidenteSelect = await db.T_Domicilios_Residentes.Where(u => u.Domicilio_ID == Domicilio.ID && u.Nombre == Residente.Text).FirstOrDefaultAsync();
                    // An unknown name repeats step 3 with no option list, so the user must type
                    // the name.
                    if (ResidenteSelect == null)
                    {
                        Answers.Add(new Return.Message() { Text = new Return.Message._Text() { Text = "⚠️No se encontro el residente, selecciona el residente" } });
                        Response_Api.Answers = Answers;
                        Response_Api.Parameters = new Return.Options() { Status = 3 };
                        return Ok(Response_Api);
                    }


                    Response_Api.Question = new Return.Entry()
                    {
                        List = new Return.Entry._List()
                        {
                            Options = new List<Return.Entry._List._Options>
                            {

                                new Return.Entry._List._Options()
                                {
                                    Value = "Si"
                                },
                                new Return.Entry._List._Options()
                                {
                                    Value = "No"
                                }
                            }
                        }
                    };


                    // The name is HTML-encoded before it goes into the chat message.
                    Answers.Add(new Return.Message()
                    {
                        Text = new Return.Message._Text()
                        {
                            Text = $"Esta seguro de eliminar el residente {System.Net.WebUtility.HtmlEncode(ResidenteSelect.Nombre)}, que opcion te interesa"
                        }
                    });
                    Response_Api.Answers = Answers;
                    // Status 4 makes the next request the confirmation answer.
                    Response_Api.Parameters = new Return.Options()
                    {
                        Status = 4
                    };

                    return Ok(Response_Api);
                }
                #endregion Status 3

                #region Status 4
                // Only the exact text "Si" deletes. Any other answer, including a different case,
                // takes the "not deleted" path below.
                if (Body.Status == 4)
                {
                    if (Body.Text == "Si")
                    {
                        // The selection is rebuilt from the three stored variables. What is
                        // deleted is the resident whose name was stored at step 3, as resolved at
                        // this moment.
                        var Casa = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Eliminar_Residente" && u.Name == "Casa" && u.User == Body.Username).FirstOrDefaultAsync();

                        var Calle = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Eliminar_Residente" && u.Name == "Calle" && u.User == Body.Username).FirstOrDefaultAsync();

                        var Domicilio = await db.T_Domicilios.Where(U => U.Calle == Calle.Text && U.Casa == Casa.Text).FirstOrDefaultAsync();

                        var Residente = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Eliminar_Residente" && u.Name == "Residente" && u.User == Body.Username).FirstOrDefaultAsync();


                        var ResidenteSel = await db.T_Domicilios_Residentes.Where(u => u.Domicilio_ID == Domicilio.ID && u.Nombre == Residente.Text).FirstOrDefaultAsync();


                        // Only the matching T_Domicilios_Residentes row is removed. The home row
                        // and the T_Variables rows for this flow are left in place.
                        db.T_Domicilios_Residentes.Remove(ResidenteSel);

                        // The delete is committed before the success message is built, so an error
                        // while saving reaches the catch instead of a success reply.
                        await db.SaveChangesAsync();



                        Response_Api.Question = new Return.Entry()
                        {
                            List = new Return.Entry._List()
                            {
                                Options = new List<Return.Entry._List._Options>
                            {

                                new Return.Entry._List._Options()
                                {
                                    Value = "Si"
                                },
                                new Return.Entry._List._Options()
                                {
                                    Value = "No"
                                }
                            }
                            }
                        };

                        Answers.Add(new Return.Message()
                        {
                            Text = new Return.Message._Text()
                            {
                                Text = $"✅El residente fue eliminado correctamente✅, le gustaria eliminar otro residente?"
                            }
                        });
                        Response_Api.Answers = Answers;
                        Response_Api.Parameters = new Return.Options()
                        {
                            Status = 5
                        };


                        return Ok(Response_Api);
                    }

                    // A refusal still sends the user to step 5 with the same Si/No choice, so it
                    // can lead to another deletion.
                    Answers.Add(new Return.Message()
                    {
                        Text = new Return.Message._Text()
                        {
                            Text = $"⚠️No se elimino el residente, le gustaria eliminar algun otro residente?"
                        }
                    });


                    Response_Api.Question = new Return.Entry()
                    {
                        List = new Return.Entry._List()
                        {
                            Options = new List<Return.Entry._List._Options>
                            {

                                new Return.Entry._List._Options()
                                {
                                    Value = "Si"
                                },
                                new Return.Entry._List._Options()
                                {
                                    Value = "No"
                                }
                            }
                        }
                    };

                    Response_Api.Answers = Answers;
                    // Both branches of step 4 hand off to step 5 through Status 5.
                    Response_Api.Parameters = new Return.Options()
                    {
                        Status = 5
                    };

                    return Ok(Response_Api);
                }
                #endregion Status 4

                #region Status 5

                // Answers the "delete another?" question. "Si" restarts at the street list, the
                // same as step 0. The stored variables are not cleared; later steps overwrite
                // them.
                if (Body.Status == 5)
                {
                    if (Body.Text == "Si")
                    {
                        var Calles = await db.T_Domicilios
                             .Select(u => u.Calle)
                             .Distinct()
                             .OrderBy(u => u)
                             .ToListAsync();


                        // The street ordering repeats step 0: numeric streets by value first, then
                        // the rest.
                        var numericItems = Calles.Where(item => int.TryParse(item, out _)).ToList();
                        numericItems = numericItems.OrderBy(item => int.Parse(item)).ToList();


                        // Filtrar elementos no numéricos
                        var nonNumericItems = Calles.Where(item => !int.TryParse(item, out _)).ToList();


                        List<string> MergedList = numericItems.Concat(nonNumericItems).ToList();


                        foreach (var item in MergedList)
                        {
                            Options.Add(new Return.Entry._List._Options() { Value = item });
                        }

                        Response_Api.Question = new Return.Entry()
                        {
                            List = new Return.Entry._List()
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
                        // The restart sends the caller back to Status 1, as step 0 does.
                        Response_Api.Parameters = new Return.Options()
                        {
                            Status = 1
                        };

                        return Ok(Response_Api);
                    }

                    // Any answer other than exact "Si" ends the conversation.
                    Answers.Add(new Return.Message()
                    {
                        Text = new Return.Message._Text()
                        {
                            Text = $"Flujo terminado",
                        }
                    });
                    // Status -1 tells the caller the flow is over and no further step is expected.
                    Response_Api.Parameters = new Return.Options()
                    {
                        Status = -1
                    };

                    Response_Api.Answers = Answers;

                    return Ok(Response_Api);
                }
                #endregion Status 5
                // Any Status outside 0 to 5 lands here and simply ends the flow.
                Answers.Add(new Return.Message()
                {
                    Text = new Return.Message._Text()
                    {
                        Text = $"Flujo terminado",
                    }
                });
                Response_Api.Parameters = new Return.Options()
                {
                    Status = -1
                };

                Response_Api.Answers = Answers;

                return Ok(Response_Api);
            }
            catch (Exception ex)
            {

                // The exception message is sent into the chat, and a "flow finished" message
                // follows.
                Answers.Add(new Return.Message()
                {
                    Text = new Return.Message._Text()
                    {
                        Text = $"Ocurrio un error en el flujo {ex.Message}",
                    }
                });
                Answers.Add(new Return.Message()
                {
                    Text = new Return.Message._Text()
                    {
                        Text = $"Flujo terminado",
                    }
                });
                // Errors also close the conversation with Status -1 and HTTP 200, so the caller
                // cannot tell them from a normal end by the status code.
                Response_Api.Parameters = new Return.Options()
                {
                    Status = -1
                };

                Response_Api.Answers = Answers;

                return Ok(Response_Api);
            }

        }
        #endregion Eliminar_Residente
    }
}
