/*
 * Runs one step per request of a chat conversation that picks a street, then a house, then one
 * resident of that house, and then sets, replaces or clears that resident's Tipo. The caller sends
 * the current step in Body.Status and the user's reply in Body.Text. The method branches on the
 * step, stores each choice in a T_Variables row, and returns a Return object with prompt messages,
 * an optional list of choices and the next Status to send back. Later steps read the stored Calle,
 * Casa and Residente rows to find the T_Domicilios and T_Domicilios_Residentes records, so they
 * depend on the earlier steps having run for the same chat and user. Status -1 ends the
 * conversation, and any exception is turned into an error message plus that ending status.
 */
using Fraccionamiento.Classes;
using Fraccionamiento.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using QRCoder;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Threading.Tasks;

namespace Fraccionamiento.Controllers
{
    public partial class AdministracionController : ControllerBase
    {
        /// <summary>
        /// The [action] token puts the method name into the route, so the endpoint path ends in
        /// ActualizarTipoResidente. The whole conversation state lives in the request body and the
        /// T_Variables table, not in the controller instance.
        /// </summary>
        [HttpPost("[action]")]
        public async Task<ActionResult> ActualizarTipoResidente([FromBody] Message Body)
        {
            // Response_Api is filled by exactly one branch per request, because every branch ends
            // with its own return. Answers and Options start empty each time and are attached to
            // Response_Api by that branch.
            var Response_Api = new Return();
            var Answers = new List<Return.Message>();
            // Options is shared by the branches that build a dynamic choice list (streets, houses,
            // residents, or the Si/No pair in step 4). The other branches build their own fixed
            // lists inline and leave this one unused.
            List<Return.Entry._List._Options> Options = new List<Fraccionamiento.Classes.Return.Entry._List._Options>();

            // Everything inside the try returns Ok. Database or other failures therefore reach the
            // client as a chat message from the catch block, not as an HTTP error status.
            try
            { 

            // Step 0 starts the flow. Body.Text is not read here; the reply is the full street
            // list, and the step advances to 1.
            if (Body.Status == 0)
            {
                    // Distinct and OrderBy run in the database. That ordering compares text, so
                    // "10" sorts before "2", and the numeric names are re-sorted in memory on the
                    // next lines.
                    List<string> callesConsulta = await db.T_Domicilios.Select(u => u.Calle).Distinct().OrderBy(u => u).ToListAsync();

                    // Splits the names into those int.TryParse accepts and the rest. Example:
                    // ["10", "2", "A", "B"] becomes numeric ["2", "10"] in integer order and
                    // alphanumeric ["A", "B"] in database order. A null name fails TryParse, so it
                    // goes in the second group.
                    var CallesNumericas = callesConsulta.Where(item => int.TryParse(item, out _)).OrderBy(item => int.Parse(item)).ToList();
                    var CallesAlfanumericas = callesConsulta.Where(item => !int.TryParse(item, out _)).ToList();

                        // Numeric streets come first and named streets after, so the example above
                        // becomes ["2", "10", "A", "B"]. Steps 1 and 7 depend on this same
                        // ordering when they rebuild a list.
                        List<string> Calles = CallesNumericas.Concat(CallesAlfanumericas).ToList();

                    foreach (var Calle in Calles)
                    {
                        // Only Value is set for each option. The chosen value comes back as
                        // Body.Text in the next request and is matched exactly against
                        // T_Domicilios.Calle.
                        Options.Add(new Return.Entry._List._Options
                        {
                            Value = Calle
                        });
                    }


                    Response_Api.Question = new Return.Entry
                    {
                        List = new Return.Entry._List
                        {
                            Options = Options
                        },
                    };



                    // Answers holds the prompt text, and Question holds the selectable list. Each
                    // reply from this method carries both or only a message.
                    Answers.Add(new Fraccionamiento.Classes.Return.Message
                    {
                        Text = new Fraccionamiento.Classes.Return.Message._Text
                        {
                            Text = "Selecciona la calle"
                        },
                    });

                    Response_Api.Answers = Answers;

                    // Parameters.Status is the step the caller must send back with the user's
                    // choice. Here it is 1, so the chosen street arrives in step 1.
                    Response_Api.Parameters = new Return.Options
                    {
                        Status = 1
                    };


                    return Ok(Response_Api);

                }

                // Step 1 gets the chosen street in Body.Text. It saves the street and then lists
                // the houses on that street.
                if (Body.Status == 1)
                {
                    // This lookup, and the same pattern in later steps, treats (Chat, Flow, Name,
                    // User) as the key of a single stored value. The first match is updated if one
                    // exists; otherwise a new row is added. Rows stay after the flow ends, and a
                    // new run overwrites them here.
                    var Variable = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Actualizar_Tipo_Residente" && u.Name == "Calle" && u.User == Body.Username).FirstOrDefaultAsync();

                    if (Variable == null)
                    {
                        Variable = new T_Variables
                        {
                            Chat = Body.Chatusername,
                            Flow = "Actualizar_Tipo_Residente",
                            Name = "Calle",
                            User = Body.Username,
                            Text = Body.Text,
                        };
                        db.T_Variables.Add(Variable);
                    }
                    else
                    {
                        Variable.Text = Body.Text;
                    }

                    // Saved now because each later step is a separate request and reads the street
                    // back from the table, not from this request.
                    await db.SaveChangesAsync();

                    // Filters by Body.Text directly; this is the same value just stored in the
                    // variable. An unknown street simply yields no houses and an empty option
                    // list.
                    var casasConsulta = await db.T_Domicilios.Where(u => u.Calle == Body.Text).Select(u => u.Casa).Distinct().OrderBy(u => u).ToListAsync();

                        // Applies the same numeric-first ordering as the street list. Example:
                        // houses ["12", "3", "3A"] are listed as ["3", "12", "3A"].
                        var CasasNumericas = casasConsulta.Where(item => int.TryParse(item, out _)).OrderBy(item => int.Parse(item)).ToList();
                        var CasasAlfanumericas = casasConsulta.Where(item => !int.TryParse(item, out _)).ToList();

                        List<string> Casas = CasasNumericas.Concat(CasasAlfanumericas).ToList();

                        foreach (var Casa in Casas)
                    {
                        Options.Add(new Return.Entry._List._Options
                        {
                            Value = Casa
                        });
                    }

                    Response_Api.Question = new Return.Entry
                    {
                        List = new Return.Entry._List
                        {
                            Options = Options
                        },
                    };

                    Answers.Add(new Fraccionamiento.Classes.Return.Message
                    {
                        Text = new Fraccionamiento.Classes.Return.Message._Text
                        {
                            Text = "Selecciona el domicilio"
                        },
                    });

                    Response_Api.Answers = Answers;

                    // Moves to step 2, where the chosen house arrives in Body.Text.
                    Response_Api.Parameters = new Return.Options
                    {
                        Status = 2
                    };


                    return Ok(Response_Api);

                }

                // Step 2 stores the chosen house, then finds the address from the stored street
                // and this house and lists its residents.
                if (Body.Status == 2)
                {
                    var Variable = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Actualizar_Tipo_Residente" && u.Name == "Casa" && u.User == Body.Username).FirstOrDefaultAsync();

                    if (Variable == null)
                    {
                        Variable = new T_Variables
                        {
                            Chat = Body.Chatusername,
                            Flow = "Actualizar_Tipo_Residente",
                            Name = "Casa",
                            User = Body.Username,
                            Text = Body.Text,
                        };
                        db.T_Variables.Add(Variable);
                    }
                    else
                    {
                        Variable.Text = Body.Text;
                    }

                    await db.SaveChangesAsync();

                    // Reads back the street saved in step 1 for this chat and user. That is why
                    // step 1 must have run earlier in the same flow.
                    var CalleVariable = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Actualizar_Tipo_Residente" && u.Name == "Calle" && u.User == Body.Username).FirstOrDefaultAsync();

                    // The address is found by street and house text together. If more than one
                    // T_Domicilios row matches, the first one is used.
                    var Domicilio = await db.T_Domicilios.Where(U => U.Calle == CalleVariable.Text && U.Casa == Variable.Text).FirstOrDefaultAsync();

                    // If the address is not found, the step stays at 2 and asks again. No Question
                    // list is attached to this reply, so the user has to type the house.
                    if (Domicilio == null)
                    {
                        Answers.Add(new Fraccionamiento.Classes.Return.Message { Text = new Fraccionamiento.Classes.Return.Message._Text { Text = "⚠️No se encontro el domicilio, selecciona el domicilio" } });
                        Response_Api.Answers = Answers;
                        Response_Api.Parameters = new Return.Options { Status = 2 };
                        return Ok(Response_Api);
                    }

                    // All residents linked to the address by Domicilio_ID are loaded. Only their
                    // names are used to build the choice list.
                    var Residentes = await db.T_Domicilios_Residentes.Where(u => u.Domicilio_ID == Domicilio.ID).ToListAsync();

                    // An address with no residents cannot continue. The reply offers Si/No and
                    // jumps to step 7, where "Si" restarts from the street list and anything else
                    // ends the flow.
                    if (Residentes.Count == 0)
                    {
                        Response_Api.Question = new Return.Entry
                        {
                            List = new Return.Entry._List
                            {
                                Options = new List<Fraccionamiento.Classes.Return.Entry._List._Options>
                                {
                                    new Fraccionamiento.Classes.Return.Entry._List._Options
                                    {
                                        Value = "Si"
                                    },
                                     new Fraccionamiento.Classes.Return.Entry._List._Options
                                    {
                                        Value = "No"
                                    },
                                 }
                            },
                        };
                        Answers.Add(new Fraccionamiento.Classes.Return.Message
                        {
                            Text = new Fraccionamiento.Classes.Return.Message._Text
                            {
                                Text = "\u26a0\ufe0fEl domicilio no cuenta con residentes\u26a0\ufe0f, es necesario agregarlo y asignarlo al domicilio primero, te gustaria actualizar otro domicilio?"
                            },
                        });

                        Response_Api.Answers = Answers;

                        Response_Api.Parameters = new Return.Options
                        {
                            Status = 7
                        };

                        return Ok(Response_Api);

                    }

                    // Residents are offered by Nombre. Steps 3, 5 and 6 find the resident again by
                    // that name within the address and take the first match.
                    foreach (var Residente in Residentes)
                    {
                        Options.Add(new Return.Entry._List._Options
                        {
                            Value = Residente.Nombre
                        });
                    }

                    Response_Api.Question = new Return.Entry
                    {
                        List = new Return.Entry._List
                        {
                            Options = Options
                        },
                    };

                    Answers.Add(new Fraccionamiento.Classes.Return.Message
                    {
                        Text = new Fraccionamiento.Classes.Return.Message._Text
                        {
                            Text = "Cual es el residente que buscas actualizar?"
                        },
                    });

                    Response_Api.Answers = Answers;

                    Response_Api.Parameters = new Return.Options
                    {
                        Status = 3
                    };


                    return Ok(Response_Api);

                }
                // Step 3 stores the chosen resident name. It then rebuilds the address from the
                // stored street and house and shows that resident's current Tipo.
                if (Body.Status == 3)
                {

                    var VariableResidente = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Actualizar_Tipo_Residente" && u.Name == "Residente" && u.User == Body.Username).FirstOrDefaultAsync();

                    if (VariableResidente == null)
                    {
                        VariableResidente = new T_Variables
                        {
                            Chat = Body.Chatusername,
                            Flow = "Actualizar_Tipo_Residente",
                            Name = "Residente",
                            User = Body.Username,
                            Text = Body.Text,
                        };
                        db.T_Variables.Add(VariableResidente);
                    }
                    else
                    {
                        VariableResidente.Text = Body.Text;
                    }

                    await db.SaveChangesAsync();

                    // Both location variables are read from the table, not from the request. Steps
                    // 1 and 2 must already have stored them for this chat and user.
                    var CasaVariable = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Actualizar_Tipo_Residente" && u.Name == "Casa" && u.User == Body.Username).FirstOrDefaultAsync();
                    var CalleVariable = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Actualizar_Tipo_Residente" && u.Name == "Calle" && u.User == Body.Username).FirstOrDefaultAsync();

                    var Domicilio = await db.T_Domicilios.Where(U => U.Calle == CalleVariable.Text && U.Casa == CasaVariable.Text).FirstOrDefaultAsync();

                    // The resident is matched by address ID and exact name. This is the same
                    // lookup that steps 5 and 6 repeat before writing Tipo.
                    var Residente = await db.T_Domicilios_Residentes.Where(u => u.Domicilio_ID == Domicilio.ID && u.Nombre == VariableResidente.Text).FirstOrDefaultAsync();

                    // If the name matches no resident of the address, the step stays at 3 and asks
                    // again without a choice list.
                    if (Residente == null)
                    {
                        Answers.Add(new Fraccionamiento.Classes.Return.Message { Text = new Fraccionamiento.Classes.Return.Message._Text { Text = "⚠️No se encontro el residente, selecciona el residente" } });
                        Response_Api.Answers = Answers;
                        Response_Api.Parameters = new Return.Options { Status = 3 };
                        return Ok(Response_Api);
                    }

                    // A resident with no Tipo has nothing to replace or delete. The menu is
                    // skipped and the flow goes straight to step 5 with the two type choices.
                    if (Residente.Tipo == null)
                    {
                        Response_Api.Question = new Return.Entry
                        {
                            List = new Return.Entry._List
                            {
                                Options = new List<Fraccionamiento.Classes.Return.Entry._List._Options>
                                {
                                    new Fraccionamiento.Classes.Return.Entry._List._Options
                                    {
                                        Value = "Propietario"
                                    },
                                     new Fraccionamiento.Classes.Return.Entry._List._Options
                                    {
                                        Value = "Inquilino"
                                    },
                                 }
                            },
                        };
                        Answers.Add(new Fraccionamiento.Classes.Return.Message
                        {
                            Text = new Fraccionamiento.Classes.Return.Message._Text
                            {
                                Text = "\u26a0\ufe0fActualmente no tiene tipo\u26a0\ufe0f, selecciona el tipo para asignar porfavor"
                            },
                        });

                        Response_Api.Answers = Answers;

                        Response_Api.Parameters = new Return.Options
                        {
                            Status = 5
                        };

                        return Ok(Response_Api);

                    }

                    // Step 4 compares the incoming text with these Value strings. Value must
                    // therefore stay exactly "Actualizar" and "Eliminar"; Text adds the emoji
                    // form.
                    Response_Api.Question = new Return.Entry
                    {
                        List = new Return.Entry._List
                        {
                            Options = new List<Fraccionamiento.Classes.Return.Entry._List._Options>
                            {
                                new Fraccionamiento.Classes.Return.Entry._List._Options
                                {
                                    Value = "Actualizar",
                                    Text = "\u270d\ufe0fActualizar"
                                },
                                 new Fraccionamiento.Classes.Return.Entry._List._Options
                                {
                                    Value = "Eliminar",
                                    Text = "🗑\ufe0fEliminar"
                                },
                             }
                        },
                    };

                    // Tipo is HTML-encoded before being joined into the message, so characters
                    // such as < or & in a stored value appear as entities, not as markup.
                    Answers.Add(new Fraccionamiento.Classes.Return.Message
                    {
                        Text = new Fraccionamiento.Classes.Return.Message._Text
                        {
                            Text = "Actualmente tiene este tipo " + System.Net.WebUtility.HtmlEncode(Residente.Tipo) + ", que opcion te interesa"
                        },
                    });

                    Response_Api.Answers = Answers;

                    // Moves to step 4, which acts on the Actualizar or Eliminar choice.
                    Response_Api.Parameters = new Return.Options
                    {
                        Status = 4
                    };


                    return Ok(Response_Api);

                }

                // Step 4 routes on the menu choice. "Actualizar" leads to type selection at step
                // 5, "Eliminar" leads to confirmation at step 6, and anything else repeats the
                // menu.
                if (Body.Status == 4)
                {
                    // The comparison is exact and case-sensitive, so "actualizar" falls through to
                    // the invalid-option reply below.
                    if (Body.Text == "Actualizar")
                    {
                        Response_Api.Question = new Return.Entry
                        {
                            List = new Return.Entry._List
                            {
                                Options = new List<Fraccionamiento.Classes.Return.Entry._List._Options>
                                {
                                    new Fraccionamiento.Classes.Return.Entry._List._Options
                                    {
                                        Value = "Propietario"
                                    },
                                     new Fraccionamiento.Classes.Return.Entry._List._Options
                                    {
                                        Value = "Inquilino"
                                    },
                                 }
                            },
                        };
                        Answers.Add(new Fraccionamiento.Classes.Return.Message
                        {
                            Text = new Fraccionamiento.Classes.Return.Message._Text
                            {
                                Text = "Enviame porfavor el nuevo tipo para asignar al residente"
                            },
                        });

                        Response_Api.Answers = Answers;

                        // Step 5 receives the new type in Body.Text.
                        Response_Api.Parameters = new Return.Options
                        {
                            Status = 5
                        };

                        return Ok(Response_Api);
                    }

                    // Here the Si/No pair goes into the shared Options list, unlike the other
                    // Si/No prompts, which build their lists inline. The effect on the reply is
                    // the same.
                    if (Body.Text == "Eliminar")
                    {
                        Options.Add(new Return.Entry._List._Options
                        {
                            Value = "Si"
                        });
                        Options.Add(new Return.Entry._List._Options
                        {
                            Value = "No"
                        });

                        Response_Api.Question = new Return.Entry
                        {
                            List = new Return.Entry._List
                            {
                                Options = Options
                            },
                        };

                        Answers.Add(new Fraccionamiento.Classes.Return.Message
                        {
                            Text = new Fraccionamiento.Classes.Return.Message._Text
                            {
                                Text = "\u26a0\ufe0fEsta seguro de eliminar el tipo del residente seleccionado?"
                            },
                        });

                        Response_Api.Answers = Answers;

                        // Step 6 clears Tipo only when the answer is exactly "Si".
                        Response_Api.Parameters = new Return.Options
                        {
                            Status = 6
                        };


                        return Ok(Response_Api);

                    }

                    // Reached for any text other than the two menu values. The same menu is sent
                    // again and the step stays at 4.
                    Answers.Add(new Fraccionamiento.Classes.Return.Message
                    {
                        Text = new Fraccionamiento.Classes.Return.Message._Text
                        {
                            Text = "\u26a0\ufe0fNo selecciono ninguna opcion valida, que opcion buscas?"
                        },
                    });

                    Response_Api.Question = new Return.Entry
                    {
                        List = new Return.Entry._List
                        {
                            Options = new List<Fraccionamiento.Classes.Return.Entry._List._Options>
                            {
                                new Fraccionamiento.Classes.Return.Entry._List._Options
                                {
                                    Value = "Actualizar",
                                    Text = "\u270d\ufe0fActualizar"
                                },
                                 new Fraccionamiento.Classes.Return.Entry._List._Options
                                {
                                    Value = "Eliminar",
                                    Text = "🗑\ufe0fEliminar"
                                },
                             }
                        },
                    };

                    Response_Api.Answers = Answers;

                    Response_Api.Parameters = new Return.Options
                    {
                        Status = 4
                    };


                    return Ok(Response_Api);

                }

                // Step 5 writes Body.Text into the resident's Tipo as received. Steps 3 and 4
                // offer "Propietario" and "Inquilino", but whatever text arrives is what gets
                // stored.
                if (Body.Status == 5)
                {

                    // The resident is found again from the three stored variables (Residente, Casa
                    // and Calle). Nothing about the selection is carried in this request.
                    var ResidenteVariable = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Actualizar_Tipo_Residente" && u.Name == "Residente" && u.User == Body.Username).FirstOrDefaultAsync();

                    var CasaVariable = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Actualizar_Tipo_Residente" && u.Name == "Casa" && u.User == Body.Username).FirstOrDefaultAsync();
                    var CalleVariable = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Actualizar_Tipo_Residente" && u.Name == "Calle" && u.User == Body.Username).FirstOrDefaultAsync();

                    var Domicilio = await db.T_Domicilios.Where(U => U.Calle == CalleVariable.Text && U.Casa == CasaVariable.Text).FirstOrDefaultAsync();

                    var Residente = await db.T_Domicilios_Residentes.Where(u => u.Domicilio_ID == Domicilio.ID && u.Nombre == ResidenteVariable.Text).FirstOrDefaultAsync();

                    // Residente is tracked by the context, so changing the property and calling
                    // SaveChangesAsync writes the update.
                    Residente.Tipo = Body.Text;

                    await db.SaveChangesAsync();

                    Response_Api.Question = new Return.Entry
                    {
                        List = new Return.Entry._List
                        {
                            Options = new List<Fraccionamiento.Classes.Return.Entry._List._Options>
                            {
                                new Fraccionamiento.Classes.Return.Entry._List._Options
                                {
                                    // This Si/No prompt leads to step 7, which restarts the flow
                                    // or ends it.
                                    Value = "Si"
                                },
                                 new Fraccionamiento.Classes.Return.Entry._List._Options
                                {
                                    Value = "No"
                                },
                             }
                        },
                    };
                    Answers.Add(new Fraccionamiento.Classes.Return.Message
                    {
                        Text = new Fraccionamiento.Classes.Return.Message._Text
                        {
                            Text = "✅Los cambios fueron guardados con exito✅, le gustaria actualizar otro usuario?"
                        },
                    });

                    Response_Api.Answers = Answers;

                    Response_Api.Parameters = new Return.Options
                    {
                        Status = 7
                    };

                    return Ok(Response_Api);

                }

                // Step 6 is the delete confirmation. Only "Si" clears the type; any other answer
                // leaves the record unchanged and still moves to step 7.
                if (Body.Status == 6)
                {

                    if(Body.Text == "Si")
                    {
                        // Uses the same three-variable lookup as step 5 to find the same resident
                        // chosen in step 3.
                        var CasaVariable = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Actualizar_Tipo_Residente" && u.Name == "Casa" && u.User == Body.Username).FirstOrDefaultAsync();
                        var CalleVariable = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Actualizar_Tipo_Residente" && u.Name == "Calle" && u.User == Body.Username).FirstOrDefaultAsync();

                        var Domicilio = await db.T_Domicilios.Where(U => U.Calle == CalleVariable.Text && U.Casa == CasaVariable.Text).FirstOrDefaultAsync();

                        var ResidenteVariable = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Actualizar_Tipo_Residente" && u.Name == "Residente" && u.User == Body.Username).FirstOrDefaultAsync();

                        var Residente = await db.T_Domicilios_Residentes.Where(u => u.Domicilio_ID == Domicilio.ID && u.Nombre == ResidenteVariable.Text).FirstOrDefaultAsync();

                        // Setting Tipo to null is how the type is removed. Step 3 then treats this
                        // resident as having no type on a later run.
                        Residente.Tipo = null;

                        await db.SaveChangesAsync();


                        Response_Api.Question = new Return.Entry
                        {
                            List = new Return.Entry._List
                            {
                                Options = new List<Fraccionamiento.Classes.Return.Entry._List._Options>
                                {
                                    new Fraccionamiento.Classes.Return.Entry._List._Options
                                    {
                                        Value = "Si"
                                    },
                                     new Fraccionamiento.Classes.Return.Entry._List._Options
                                    {
                                        Value = "No"
                                    },
                                 }
                            },
                        };
                        Answers.Add(new Fraccionamiento.Classes.Return.Message
                        {
                            Text = new Fraccionamiento.Classes.Return.Message._Text
                            {
                                Text = "✅Los cambios fueron guardados con exito✅, le gustaria actualizar otro usuario?"
                            },
                        });

                        Response_Api.Answers = Answers;

                        Response_Api.Parameters = new Return.Options
                        {
                            Status = 7
                        };

                        return Ok(Response_Api);
                    }

                    // Reached for any answer other than "Si". Nothing is saved, and the user is
                    // offered another run.
                    Response_Api.Question = new Return.Entry
                    {
                        List = new Return.Entry._List
                        {
                            Options = new List<Fraccionamiento.Classes.Return.Entry._List._Options>
                            {
                                new Fraccionamiento.Classes.Return.Entry._List._Options
                                {
                                    Value = "Si"
                                },
                                 new Fraccionamiento.Classes.Return.Entry._List._Options
                                {
                                    Value = "No"
                                },
                             }
                        },
                    };
                    Answers.Add(new Fraccionamiento.Classes.Return.Message
                    {
                        Text = new Fraccionamiento.Classes.Return.Message._Text
                        {
                            Text = "🤐Los cambios no se guardaron, le gustaria actualizar otro usuario?"
                        },
                    });

                    Response_Api.Answers = Answers;

                    Response_Api.Parameters = new Return.Options
                    {
                        Status = 7
                    };

                    return Ok(Response_Api);

                }

                // Step 7 follows the no-residents notice, a saved change or a cancelled deletion.
                // "Si" starts a new selection, and anything else ends the flow.
                if (Body.Status == 7)
                {

                    if (Body.Text == "Si")
                    {
                        // Repeats step 0 exactly, including the numeric-first ordering. The next
                        // request therefore lands in step 1 as if the flow had just started.
                        List<string> callesConsulta = await db.T_Domicilios.Select(u => u.Calle).Distinct().OrderBy(u => u).ToListAsync();

                        var CallesNumericas = callesConsulta.Where(item => int.TryParse(item, out _)).OrderBy(item => int.Parse(item)).ToList();
                        var CallesAlfanumericas = callesConsulta.Where(item => !int.TryParse(item, out _)).ToList();

                        List<string> Calles = CallesNumericas.Concat(CallesAlfanumericas).ToList();

                        foreach (var Calle in Calles)
                        {
                            Options.Add(new Return.Entry._List._Options
                            {
                                Value = Calle
                            });
                        }


                        Response_Api.Question = new Return.Entry
                        {
                            List = new Return.Entry._List
                            {
                                Options = Options
                            },
                        };



                        Answers.Add(new Fraccionamiento.Classes.Return.Message
                        {
                            Text = new Fraccionamiento.Classes.Return.Message._Text
                            {
                                Text = "Selecciona la calle"
                            },
                        });

                        Response_Api.Answers = Answers;

                        Response_Api.Parameters = new Return.Options
                        {
                            Status = 1
                        };


                        return Ok(Response_Api);
                    }

                    // Any reply other than exactly "Si" ends the conversation.
                    Answers.Add(new Fraccionamiento.Classes.Return.Message
                    {
                        Text = new Fraccionamiento.Classes.Return.Message._Text
                        {
                            Text = "Flujo terminado"
                        },
                    });

                    // Status -1 is the value this method uses to tell the caller the flow is over.
                    // It is also used for unknown steps and for errors.
                    Response_Api.Parameters = new Return.Options
                    {
                        Status = -1
                    };


                    Response_Api.Answers = Answers;
                    return Ok(Response_Api);
                }


                // Reached when Body.Status matches no step, for example -1 or 8. The reply closes
                // the flow, not reporting an error.
                Answers.Add(new Fraccionamiento.Classes.Return.Message
                {
                    Text = new Fraccionamiento.Classes.Return.Message._Text
                    {
                        Text = "Flujo terminado"
                    },
                });

                Response_Api.Parameters = new Return.Options
                {
                    Status = -1
                };


                Response_Api.Answers = Answers;
                return Ok(Response_Api);


            }
            catch (Exception e)
            {
                // Any exception raised by the queries or saves in the branches ends up here. Its
                // message is shown to the user, and the flow ends with Status -1 after two
                // messages.
                Answers.Add(new Fraccionamiento.Classes.Return.Message
                {
                    Text = new Fraccionamiento.Classes.Return.Message._Text
                    {
                        Text = "Ocurrio un error en el flujo " + e.Message
                    },
                });

                Answers.Add(new Fraccionamiento.Classes.Return.Message
                {
                    Text = new Fraccionamiento.Classes.Return.Message._Text
                    {
                        Text = "Flujo terminado"
                    },
                });

                // Uses the same ending status as a normal finish, so the caller stops the
                // conversation after an error as well.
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
