/*
 * Runs a chat-style, multi-step questionnaire that registers a new resident for an existing
 * address, one step per POST. The caller sends the current step in Body.Status and the user's last
 * reply in Body.Text. Each reply is saved as a T_Variables row keyed by chat, user, flow
 * "Residente_Crear" and a field name, so later requests can read earlier answers back. Every
 * response carries the next question and Parameters.Status, which the caller is expected to send
 * back on the next request. The steps run street, house, name, phone, email, owner or tenant,
 * confirmation, insert, and then an offer to start again. An unknown step or any exception ends
 * the flow with Status -1.
 */
using Fraccionamiento.Classes;
using Fraccionamiento.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Fraccionamiento.Controllers
{
    public partial class AdministracionController : ControllerBase
    {
        /// <summary>
        /// Single entry point for the whole resident-creation dialog. The branch is chosen only by
        /// Body.Status, so calls must arrive in step order for the stored variables the later steps
        /// read to exist.
        /// </summary>
        [HttpPost("[action]")]
        public async Task<ActionResult> CrearResidente([FromBody] Message Body)
        {
            // Response object filled by whichever branch runs. Every path, including errors,
            // returns it with HTTP 200, so failure is signalled by Parameters.Status -1 rather
            // than by the status code.
            Return Response_Api = new();
            // Chat messages shown to the user in the order they are added. Each branch starts from
            // this empty list because the lists are created fresh per request.
            List<Return.Message> Answers = new();
            // Selectable choices for list-type questions. Branches that ask for free text leave it
            // empty and send an Input question instead.
            List<Return.Entry._List._Options> Options = new();

            // Any exception below, such as a missing file, a database failure or a null variable
            // row, is caught at the end and turned into an error message plus Status -1.
            try
            {
                // Step 0 starts the flow. Nothing is read from Body.Text here; it shows the
                // privacy notice and the list of streets.
                if (Body.Status == 0)
                {
                    // Distinct street values come back in database order. Numeric and non-numeric
                    // names are split below so that numbers sort by value, not as text.
                    var Calles_Numeros = await db.T_Domicilios.Select(u => u.Calle).Distinct().OrderBy(u => u).ToListAsync();

                    // Example: database order "10","2","A","B" gives Numeros "2","10" after
                    // numeric ordering. Values int.TryParse rejects, including null and numbers
                    // beyond the int range, are excluded here.
                    var Numeros = Calles_Numeros.Where(item => int.TryParse(item, out int _)).OrderBy(item => int.Parse(item)).ToList();
                    // Non-numeric names keep the database order from the query, so in the example
                    // NumerosLetra is "A","B".
                    var NumerosLetra = Calles_Numeros.Where(item => !int.TryParse(item, out int _)).ToList();

                    // Numbers come first, then the rest, giving "2","10","A","B" in the example.
                    // The same split is used for houses in step 1 and for the restart in step 8.
                    var calles = Numeros.Concat(NumerosLetra).ToList();
                    // Each street becomes one selectable option whose value is the street text
                    // itself. Step 1 receives that text back in Body.Text and matches it exactly.
                    foreach (var item in calles)
                    {
                        Options.Add(new()
                        {
                            Value = item
                        });
                    }

                    // The street choices are sent as a list question. If T_Domicilios is empty,
                    // the list has no options.
                    Response_Api.Question = new()
                    {
                        List = new()
                        {
                            Options = Options
                        }
                    };

                    // Consent notice sent as a chat message. Continuing the questionnaire is
                    // treated as acceptance, and no separate answer is recorded for it.
                    Answers.Add(new()
                    {
                        Text = new()
                        {
                            Text = "Al continuar con el llenado de la información en la encuesta actual, usted autoriza el uso de sus datos personales y los de su vehículo exclusivamente para fines internos del condominio, incluyendo gestión de acceso, seguridad y comunicaciones internas, consulte el aviso de privacidad adjunto"
                        }
                    });
                    // The privacy PDF is read from a path relative to the process working
                    // directory. If the file is absent the read throws and the catch ends the
                    // flow.
                    Answers.Add(new()
                    {
                        Pdf = new()
                        {
                            FileName = "Aviso de privacidad.pdf",
                            Content = await System.IO.File.ReadAllBytesAsync("Files/Aviso de privacidad.pdf"),
                        }
                    });
                    // The same notice text and PDF are also attached as helper toolkits, so the
                    // file is read a second time here.
                    Response_Api.Helper = new()
                    {
                        Toolkits = new()
                        {
                            new Return.Tools.Toolkit()
                            {
                                // Helper text duplicates the consent message above word for word.
                                // Changing one without the other makes the two disagree.
                                Text = new()
                                {
                                    Text = "Al continuar con el llenado de la información en la encuesta actual, usted autoriza el uso de sus datos personales y los de su vehículo exclusivamente para fines internos del condominio, incluyendo gestión de acceso, seguridad y comunicaciones internas, consulte el aviso de privacidad adjunto"
                                }
                            },
                            new Return.Tools.Toolkit()
                            {
                                Pdf = new()
                                {
                                    FileName = "Aviso de privacidad.pdf",
                                    Content = await System.IO.File.ReadAllBytesAsync("Files/Aviso de privacidad.pdf"),
                                }
                            }
                        }
                    };
                    // The street prompt is added after the notice and PDF so it appears last in
                    // the chat.
                    Answers.Add(new()
                    {
                        Text = new()
                        {
                            Text = "Selecciona tu calle"
                        }
                    });
                    // Answers is assigned after all three messages are added, keeping their order.
                    Response_Api.Answers = Answers;
                    // Tells the caller to send the chosen street back with Status 1.
                    Response_Api.Parameters = new()
                    {
                        Status = 1
                    };
                    // Step 0 writes nothing to the database; variables are first stored in step 1.
                    return Ok(Response_Api);
                }
                else if (Body.Status == 1)
                {
                    // Looks up any earlier "Calle" answer for this chat and user so that
                    // re-entering the step overwrites it instead of adding a second row.
                    var Variable = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Residente_Crear" && u.Name == "Calle" && u.User == Body.Username).FirstOrDefaultAsync();
                    // The first time through, a new variable row is created; on a repeat or a
                    // restart from step 8, the existing row is updated.
                    if (Variable == null)
                    {
                        // The street is stored exactly as received. It is not checked against the
                        // offered options.
                        Variable = new()
                        {
                            Chat = Body.Chatusername,
                            Flow = "Residente_Crear",
                            Name = "Calle",
                            User = Body.Username,
                            Text = Body.Text
                        };
                        // The new row is only tracked here; it is written by the SaveChangesAsync
                        // below.
                        db.T_Variables.Add(Variable);
                    }
                    else
                    {
                        // Updating the tracked entity is enough for SaveChangesAsync to persist
                        // the change.
                        Variable.Text = Body.Text;
                    }
                    // The street is saved before the house query. If the house query fails, the
                    // choice is already stored.
                    await db.SaveChangesAsync();

                    // Houses are filtered by exact match on the received street text. An unknown
                    // street yields an empty house list rather than an error.
                    var Casas = await db.T_Domicilios.Where(u => u.Calle == Body.Text).Select(u => u.Casa).Distinct().OrderBy(u => u).ToListAsync();

                    // House numbers are ordered numerically, e.g. "12","3","1" becomes
                    // "1","3","12".
                    var Numeros = Casas.Where(item => int.TryParse(item, out int _)).OrderBy(item => int.Parse(item)).ToList();
                    // Non-numeric house values such as "3A" keep their database order and follow
                    // the numeric ones.
                    var NumerosLetra = Casas.Where(item => !int.TryParse(item, out int _)).ToList();

                    // Same numbers-first ordering as the street list in step 0.
                    var casas = Numeros.Concat(NumerosLetra).ToList();
                    // Each house value becomes an option whose text comes back in step 2 as
                    // Body.Text.
                    foreach (var item in casas)
                    {
                        // Options holds only houses here because the list is created fresh for
                        // this request.
                        Options.Add(new()
                        {
                            Value = item
                        });
                    }

                    // The houses are sent as a list question for the chosen street.
                    Response_Api.Question = new()
                    {
                        List = new()
                        {
                            Options = Options
                        }
                    };

                    // Prompt shown above the house list.
                    Answers.Add(new()
                    {
                        Text = new()
                        {
                            Text = "Selecciona tu domicilio"
                        }
                    });
                    // Only this prompt is sent; the privacy notice is not repeated after step 0.
                    Response_Api.Answers = Answers;
                    // The caller's next request, carrying the chosen house, is handled by step 2.
                    Response_Api.Parameters = new()
                    {
                        Status = 2
                    };
                    // Returns the house list; the street stays stored for the later steps.
                    return Ok(Response_Api);
                }
                else if (Body.Status == 2)
                {
                    // Same lookup-or-create pattern as the street, now under the name "Casa".
                    var Variable = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Residente_Crear" && u.Name == "Casa" && u.User == Body.Username).FirstOrDefaultAsync();
                    // A missing row means this is the first house answer for this chat and user.
                    if (Variable == null)
                    {
                        // The house text is stored unchecked. Whether the street and house pair
                        // exists is only tested in step 3.
                        Variable = new()
                        {
                            Chat = Body.Chatusername,
                            Flow = "Residente_Crear",
                            Name = "Casa",
                            User = Body.Username,
                            Text = Body.Text
                        };
                        // Tracked until the save below.
                        db.T_Variables.Add(Variable);
                    }
                    else
                    {
                        // Re-answering step 2, which step 3 can request, replaces the earlier
                        // house.
                        Variable.Text = Body.Text;
                    }
                    // The house must be saved before step 3, which rebuilds the address from both
                    // stored values.
                    await db.SaveChangesAsync();

                    // Switches from a list question to a free-text input for the resident's name.
                    Response_Api.Question = new()
                    {
                        Input = new()
                        {
                            Text = new()
                            {
                                Placeholder = "Ejemplo Juan Pérez Gómez"
                            }
                        }
                    };

                    // Asks for the full name; the reply arrives in step 3.
                    Answers.Add(new()
                    {
                        Text = new()
                        {
                            Text = "Comparteme porfavor el nombre completo del residente"
                        }
                    });
                    // Only the name prompt is returned.
                    Response_Api.Answers = Answers;
                    // Status 3 routes the typed name to the duplicate check and storage step.
                    Response_Api.Parameters = new()
                    {
                        Status = 3
                    };
                    // The name is not stored here; step 3 stores it after validation.
                    return Ok(Response_Api);
                }
                else if (Body.Status == 3)
                {
                    // Reads back the street saved in step 1 for this same chat, user and flow.
                    var Calle = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Residente_Crear" && u.Name == "Calle" && u.User == Body.Username).FirstOrDefaultAsync();
                    // Reads back the house saved in step 2.
                    var Casa = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Residente_Crear" && u.Name == "Casa" && u.User == Body.Username).FirstOrDefaultAsync();

                    // The address is rebuilt from the stored street and house text. If either
                    // variable row is absent, Calle or Casa is null and the property access
                    // throws, which the catch turns into the end of the flow; if no address
                    // matches, the house is asked for again (Status 2).
                    var Domicilio = await db.T_Domicilios.Where(U => U.Calle == Calle.Text && U.Casa == Casa.Text).FirstOrDefaultAsync();
                    // This reply sets no Question, so the house list is not sent again with it.
                    // The caller gets Status 2 and the next reply is saved as the house.
                    if (Domicilio == null)
                    {
                        // Warns the user that the stored pair does not match any address.
                        Answers.Add(new() { Text = new() { Text = "⚠️No se encontro el domicilio, selecciona el domicilio" } });
                        Response_Api.Answers = Answers;
                        // Sends the flow back to step 2 so that a new house can be given.
                        Response_Api.Parameters = new() { Status = 2 };
                        // Returns before the name is checked or stored.
                        return Ok(Response_Api);
                    }

                    // Duplicate-name check limited to this address. The same name under another
                    // Domicilio_ID is allowed.
                    var Residente = await db.T_Domicilios_Residentes.Where(u => u.Nombre == Body.Text && u.Domicilio_ID == Domicilio.ID).FirstOrDefaultAsync();
                    // A match means the name is already registered at this address, so the step is
                    // repeated.
                    if (Residente != null)
                    {
                        // Asks for a different name.
                        Answers.Add(new()
                        {
                            Text = new()
                            {
                                Text = "Ya se encuentra el nombre registrado para el domicilio, intente de nuevo porfavor"
                            }
                        });
                        // Same free-text input with a different example placeholder.
                        Response_Api.Question = new()
                        {
                            Input = new()
                            {
                                Text = new()
                                {
                                    Placeholder = "Ejemplo Mario Ruiz Torres de la Cruz"
                                }
                            }
                        };
                        // Sends the warning only; nothing is written on this path.
                        Response_Api.Answers = Answers;
                        // Keeps Status 3 so that the next reply goes through the same duplicate
                        // check.
                        Response_Api.Parameters = new()
                        {
                            Status = 3
                        };
                        // Returns without storing the rejected name.
                        return Ok(Response_Api);
                    }


                    // The validated name is stored under "Nombre" with the same upsert pattern as
                    // the earlier fields.
                    var Variable = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Nombre" && u.Flow == "Residente_Crear" && u.User == Body.Username).FirstOrDefaultAsync();
                    // First name answer for this chat and user.
                    if (Variable == null)
                    {
                        // The name is stored as typed; no trimming or formatting is applied.
                        Variable = new()
                        {
                            Chat = Body.Chatusername,
                            Flow = "Residente_Crear",
                            User = Body.Username,
                            Name = "Nombre",
                            Text = Body.Text
                        };
                        // Tracked until the save below.
                        db.T_Variables.Add(Variable);
                    }
                    else
                    {
                        // A restart or retry replaces the previous name.
                        Variable.Text = Body.Text;
                    }
                    // Saved so that steps 6 and 7 can read it for the summary and the insert.
                    await db.SaveChangesAsync();

                    // Asks for the phone number next.
                    Answers.Add(new()
                    {
                        Text = new()
                        {
                            Text = "¿Cual es el celular del residente?"
                        }
                    });
                    // Free-text input; the placeholder is only an example and the format is not
                    // checked.
                    Response_Api.Question = new()
                    {
                        Input = new()
                        {
                            Text = new()
                            {
                                Placeholder = "Ejemplo 33XXXXXXXX"
                            }
                        }
                    };
                    // Returns the phone prompt.
                    Response_Api.Answers = Answers;
                    // Status 4 routes the phone reply to its duplicate check.
                    Response_Api.Parameters = new()
                    {
                        Status = 4
                    };
                    // The phone is stored in step 4 after its check.
                    return Ok(Response_Api);
                }
                else if (Body.Status == 4)
                {
                    // Street and house are read again because each request is independent and only
                    // T_Variables carries state between steps.
                    var Calle = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Residente_Crear" && u.Name == "Calle" && u.User == Body.Username).FirstOrDefaultAsync();
                    // The house stored in step 2.
                    var Casa = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Residente_Crear" && u.Name == "Casa" && u.User == Body.Username).FirstOrDefaultAsync();

                    // Address rebuilt as in step 3.
                    var Domicilio = await db.T_Domicilios.Where(U => U.Calle == Calle.Text && U.Casa == Casa.Text).FirstOrDefaultAsync();

                    // Duplicate-phone check scoped to this address, by exact text match.
                    var Residente = await db.T_Domicilios_Residentes.Where(u => u.Celular == Body.Text && u.Domicilio_ID == Domicilio.ID).FirstOrDefaultAsync();
                    // A match blocks the phone and asks again.
                    if (Residente != null)
                    {
                        // The existing resident's name is HTML-encoded because answer texts are
                        // sent as markup, as the <br> tags in step 6 show.
                        Answers.Add(new()
                        {
                            Text = new()
                            {
                                Text = "Ya se encuentra el celular registrado para el residente " + System.Net.WebUtility.HtmlEncode(Residente.Nombre) + ", intente de nuevo porfavor"
                            }
                        });
                        // Repeats the phone input with the same placeholder.
                        Response_Api.Question = new()
                        {
                            Input = new()
                            {
                                Text = new()
                                {
                                    Placeholder = "Ejemplo 33XXXXXXXX"
                                }
                            }
                        };
                        // Sends the warning without saving anything.
                        Response_Api.Answers = Answers;
                        // Stays on step 4 until an unused phone is given.
                        Response_Api.Parameters = new()
                        {
                            Status = 4
                        };
                        // Returns without storing the duplicate phone.
                        return Ok(Response_Api);
                    }

                    // The accepted phone is stored under "Celular".
                    var Variable = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Celular" && u.Flow == "Residente_Crear" && u.User == Body.Username).FirstOrDefaultAsync();
                    // First phone answer for this chat and user.
                    if (Variable == null)
                    {
                        // The phone is stored as typed, with no normalisation.
                        Variable = new()
                        {
                            Chat = Body.Chatusername,
                            Flow = "Residente_Crear",
                            User = Body.Username,
                            Name = "Celular",
                            Text = Body.Text
                        };
                        // Tracked until the save below.
                        db.T_Variables.Add(Variable);
                    }
                    else
                    {
                        // Overwrites a phone from an earlier run of the flow.
                        Variable.Text = Body.Text;
                    }
                    // Persisted for the summary and insert steps.
                    await db.SaveChangesAsync();

                    // Asks for the email next.
                    Answers.Add(new()
                    {
                        Text = new()
                        {
                            Text = "¿Cual es el correo?"
                        }
                    });
                    // Free-text input; the email format is not validated.
                    Response_Api.Question = new()
                    {
                        Input = new()
                        {
                            Text = new()
                            {
                                Placeholder = "Ejemplo correo@gmail.com"
                            }
                        }
                    };
                    // Returns the email prompt.
                    Response_Api.Answers = Answers;
                    // Status 5 routes the email to its duplicate check.
                    Response_Api.Parameters = new()
                    {
                        Status = 5
                    };
                    // The email is stored in step 5.
                    return Ok(Response_Api);
                }
                else if (Body.Status == 5)
                {
                    // Street and house are read again for the email check.
                    var Calle = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Residente_Crear" && u.Name == "Calle" && u.User == Body.Username).FirstOrDefaultAsync();
                    // The stored house.
                    var Casa = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Residente_Crear" && u.Name == "Casa" && u.User == Body.Username).FirstOrDefaultAsync();

                    // Address rebuilt as in the previous steps.
                    var Domicilio = await db.T_Domicilios.Where(U => U.Calle == Calle.Text && U.Casa == Casa.Text).FirstOrDefaultAsync();

                    // Duplicate-email check scoped to this address, by exact text match.
                    var Residente = await db.T_Domicilios_Residentes.Where(u => u.Correo == Body.Text && u.Domicilio_ID == Domicilio.ID).FirstOrDefaultAsync();
                    // A match blocks the email and asks again.
                    if (Residente != null)
                    {
                        // The existing resident's name is HTML-encoded, as in the phone check.
                        Answers.Add(new()
                        {
                            Text = new()
                            {
                                Text = "Ya se encuentra el correo registrado para el residente " + System.Net.WebUtility.HtmlEncode(Residente.Nombre) + ", intente de nuevo porfavor"
                            }
                        });
                        // Repeats the email input.
                        Response_Api.Question = new()
                        {
                            Input = new()
                            {
                                Text = new()
                                {
                                    Placeholder = "Ejemplo correo@gmail.com"
                                }
                            }
                        };
                        // Sends the warning only.
                        Response_Api.Answers = Answers;
                        // Stays on step 5 until an unused email is given.
                        Response_Api.Parameters = new()
                        {
                            Status = 5
                        };
                        // Returns without storing the duplicate email.
                        return Ok(Response_Api);
                    }

                    // The accepted email is stored under "Correo".
                    var Variable = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Correo" && u.Flow == "Residente_Crear" && u.User == Body.Username).FirstOrDefaultAsync();
                    // First email answer for this chat and user.
                    if (Variable == null)
                    {
                        // Stored as typed.
                        Variable = new()
                        {
                            Chat = Body.Chatusername,
                            Flow = "Residente_Crear",
                            User = Body.Username,
                            Name = "Correo",
                            Text = Body.Text
                        };
                        // Tracked until the save below.
                        db.T_Variables.Add(Variable);
                    }
                    else
                    {
                        // Overwrites an earlier email.
                        Variable.Text = Body.Text;
                    }
                    // Persisted for steps 6 and 7.
                    await db.SaveChangesAsync();

                    // Asks for the resident type.
                    Answers.Add(new()
                    {
                        Text = new()
                        {
                            Text = "¿Es propietario o inquilino?"
                        }
                    });
                    // The two choices offered; step 6 stores whatever text comes back.
                    Options.Add(new()
                    {
                        Value = "Propietario"
                    });
                    // Second choice.
                    Options.Add(new()
                    {
                        Value = "Inquilino"
                    });
                    // Sent as a list question so that the reply is normally one of the two values.
                    Response_Api.Question = new()
                    {
                        List = new()
                        {
                            Options = Options
                        }
                    };
                    // Returns the type question.
                    Response_Api.Answers = Answers;
                    // Status 6 routes the reply to the summary step.
                    Response_Api.Parameters = new()
                    {
                        Status = 6
                    };
                    // The type is stored in step 6.
                    return Ok(Response_Api);
                }
                else if (Body.Status == 6)
                {
                    // The type is saved first, so the summary below can include it.
                    var Tipo = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Tipo" && u.Flow == "Residente_Crear" && u.User == Body.Username).FirstOrDefaultAsync();
                    // First type answer for this chat and user.
                    if (Tipo == null)
                    {
                        // Stored as received; it is not compared with "Propietario" or
                        // "Inquilino".
                        Tipo = new()
                        {
                            Chat = Body.Chatusername,
                            Flow = "Residente_Crear",
                            User = Body.Username,
                            Name = "Tipo",
                            Text = Body.Text
                        };
                        // Tracked until the save below.
                        db.T_Variables.Add(Tipo);
                    }
                    else
                    {
                        // Overwrites a type from an earlier run.
                        Tipo.Text = Body.Text;
                    }
                    // Saved now because step 7 reads it again for the insert.
                    await db.SaveChangesAsync();

                    // All earlier answers are reloaded to build the summary.
                    var Calle = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Residente_Crear" && u.Name == "Calle" && u.User == Body.Username).FirstOrDefaultAsync();
                    // The stored house.
                    var Casa = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Residente_Crear" && u.Name == "Casa" && u.User == Body.Username).FirstOrDefaultAsync();

                    // Address used for the street and house shown in the summary.
                    var Domicilio = await db.T_Domicilios.Where(U => U.Calle == Calle.Text && U.Casa == Casa.Text).FirstOrDefaultAsync();

                    // The name stored in step 3.
                    var Nombre = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Nombre" && u.Flow == "Residente_Crear" && u.User == Body.Username).FirstOrDefaultAsync();
                    // The phone stored in step 4.
                    var Celular = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Celular" && u.Flow == "Residente_Crear" && u.User == Body.Username).FirstOrDefaultAsync();
                    // The email stored in step 5.
                    var Correo = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Correo" && u.Flow == "Residente_Crear" && u.User == Body.Username).FirstOrDefaultAsync();

                    // Builds an HTML summary with <br> line breaks. Every user-supplied value is
                    // HTML-encoded so that typed text is shown literally. If any of these rows is
                    // null, building the message throws and the catch ends the flow.
                    Answers.Add(new()
                    {
                        Text = new()
                        {
                            Text = "El registro del nuevo residente sera el siguiente" +
                            "<br><br>🛣\uFE0FCalle: " + System.Net.WebUtility.HtmlEncode(Domicilio.Calle) +
                            "<br>🏠Casa: " + System.Net.WebUtility.HtmlEncode(Domicilio.Casa) +
                            "<br>🏷\uFE0FNombre: " + System.Net.WebUtility.HtmlEncode(Nombre.Text) +
                            "<br>📱Celular: " + System.Net.WebUtility.HtmlEncode(Celular.Text) +
                            "<br>📧Correo: " + System.Net.WebUtility.HtmlEncode(Correo.Text) +
                            "<br>📜Tipo: " + System.Net.WebUtility.HtmlEncode(Tipo.Text) +
                            "<br><br>¿Esta seguro de registrar el nuevo " + System.Net.WebUtility.HtmlEncode(Tipo.Text) + "?"
                        }
                    });
                    // Confirmation choices; step 7 only inserts on the exact text "Si".
                    Options.Add(new()
                    {
                        Value = "Si"
                    });
                    // Any reply other than "Si", not only "No", skips the insert.
                    Options.Add(new()
                    {
                        Value = "No"
                    });
                    // The confirmation is sent as a list question.
                    Response_Api.Question = new()
                    {
                        List = new()
                        {
                            Options = Options
                        }
                    };
                    // Returns the summary and the question.
                    Response_Api.Answers = Answers;
                    // Status 7 routes the confirmation to the insert step.
                    Response_Api.Parameters = new()
                    {
                        Status = 7
                    };
                    // Nothing is inserted yet; this step only shows what will be saved.
                    return Ok(Response_Api);
                }
                else if (Body.Status == 7)
                {
                    // The comparison is exact and case-sensitive in C#, so "si" or "Sí" counts as
                    // a refusal.
                    if (Body.Text == "Si")
                    {
                        // Every stored answer is loaded again to build the new resident row.
                        var Calle = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Residente_Crear" && u.Name == "Calle" && u.User == Body.Username).FirstOrDefaultAsync();
                        // The stored house.
                        var Casa = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Residente_Crear" && u.Name == "Casa" && u.User == Body.Username).FirstOrDefaultAsync();

                        // Address whose ID links the new resident.
                        var Domicilio = await db.T_Domicilios.Where(U => U.Calle == Calle.Text && U.Casa == Casa.Text).FirstOrDefaultAsync();

                        // The stored name.
                        var Nombre = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Nombre" && u.Flow == "Residente_Crear" && u.User == Body.Username).FirstOrDefaultAsync();
                        // The stored phone.
                        var Celular = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Celular" && u.Flow == "Residente_Crear" && u.User == Body.Username).FirstOrDefaultAsync();
                        // The stored type.
                        var Tipo = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Tipo" && u.Flow == "Residente_Crear" && u.User == Body.Username).FirstOrDefaultAsync();
                        // The stored email.
                        var Correo = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Correo" && u.Flow == "Residente_Crear" && u.User == Body.Username).FirstOrDefaultAsync();

                        // The new row is built from the stored variables, not from this request's
                        // text, which is only "Si" here.
                        var Insert = new T_Domicilios_Residentes
                        {
                            Celular = Celular.Text,
                            Nombre = Nombre.Text,
                            Correo = Correo.Text,
                            Tipo = Tipo.Text,
                            Domicilio_ID = Domicilio.ID
                        };

                        // The resident is added; the duplicate checks ran earlier in steps 3 to 5
                        // and are not repeated here.
                        db.T_Domicilios_Residentes.Add(Insert);
                        // Writes the resident. A database error here goes to the catch and ends
                        // the flow.
                        await db.SaveChangesAsync();

                        // Confirms the insert and offers another registration.
                        Answers.Add(new()
                        {
                            Text = new()
                            {
                                Text = "✅El residente fue registrado con exito✅, le gustaria realizar el registro de otro residente?"
                            }
                        });
                        // Step 8 treats only "Si" as a restart.
                        Options.Add(new()
                        {
                            Value = "Si"
                        });
                        // Any other reply ends the flow in step 8.
                        Options.Add(new()
                        {
                            Value = "No"
                        });
                        // The restart choice is sent as a list question.
                        Response_Api.Question = new()
                        {
                            List = new()
                            {
                                Options = Options
                            }
                        };
                        // Returns the success message.
                        Response_Api.Answers = Answers;
                        // The T_Variables rows stay in place; a restart overwrites each one as its
                        // step is answered again.
                        Response_Api.Parameters = new()
                        {
                            Status = 8
                        };
                        // Ends the insert path.
                        return Ok(Response_Api);
                    }
                    else
                    {
                        // Nothing was written, but the stored answers are kept.
                        Answers.Add(new()
                        {
                            Text = new()
                            {
                                Text = "❌No se hizo el registro❌, ¿Le gustaria registrar otro residente?"
                            }
                        });
                        // Same restart choices as after a successful insert.
                        Options.Add(new()
                        {
                            Value = "Si"
                        });
                        // Second choice.
                        Options.Add(new()
                        {
                            Value = "No"
                        });
                        // The restart choice is sent as a list question.
                        Response_Api.Question = new()
                        {
                            List = new()
                            {
                                Options = Options
                            }
                        };
                        // Returns the cancellation message.
                        Response_Api.Answers = Answers;
                        // Both the insert and the refusal lead to step 8.
                        Response_Api.Parameters = new() { Status = 8 };
                        // Ends the refusal path.
                        return Ok(Response_Api);
                    }
                }
                else if (Body.Status == 8)
                {
                    // Only the exact text "Si" restarts the flow.
                    if (Body.Text == "Si")
                    {
                        // Rebuilds the street list with the same numbers-first ordering as step 0.
                        var Calles_Numeros = await db.T_Domicilios.Select(u => u.Calle).Distinct().OrderBy(u => u).ToListAsync();

                        // Numeric streets ordered by value.
                        var Numeros = Calles_Numeros.Where(item => int.TryParse(item, out int _)).OrderBy(item => int.Parse(item)).ToList();
                        // Other streets keep database order.
                        var NumerosLetra = Calles_Numeros.Where(item => !int.TryParse(item, out int _)).ToList();

                        // Numbers first, then the rest.
                        var calles = Numeros.Concat(NumerosLetra).ToList();
                        // One option per street.
                        foreach (var item in calles)
                        {
                            // Option value is the street text returned in step 1.
                            Options.Add(new()
                            {
                                Value = item
                            });
                        }

                        // The street list question.
                        Response_Api.Question = new()
                        {
                            List = new()
                            {
                                Options = Options
                            }
                        };
                        // Unlike step 0, the restart omits the privacy notice and PDF.
                        Answers.Add(new()
                        {
                            Text = new()
                            {
                                Text = "Selecciona tu calle"
                            }
                        });
                        // Returns the street prompt.
                        Response_Api.Answers = Answers;
                        // Goes straight to step 1, skipping step 0.
                        Response_Api.Parameters = new()
                        {
                            Status = 1
                        };
                        // Ends the restart path.
                        return Ok(Response_Api);
                    }
                    else
                    {
                        // Any reply other than "Si" ends the dialog.
                        Answers.Add(new()
                        {
                            Text = new()
                            {
                                Text = "Flujo terminado"
                            }
                        });
                        // Status -1 tells the caller that the flow has finished.
                        Response_Api.Parameters = new()
                        {
                            Status = -1
                        };
                        // Returns the closing message.
                        Response_Api.Answers = Answers;
                        // Ends the flow.
                        return Ok(Response_Api);
                    }
                }
                else
                {
                    // Any Status outside 0 to 8, including -1 sent back, ends the flow.
                    Answers.Add(new()
                    {
                        Text = new()
                        {
                            Text = "Flujo terminado"
                        }
                    });
                    // Same end marker as a normal finish.
                    Response_Api.Parameters = new()
                    {
                        Status = -1
                    };
                    // Returns the closing message.
                    Response_Api.Answers = Answers;
                    // Ends the flow.
                    return Ok(Response_Api);
                }
            }
            catch (Exception e)
            {
                // The exception message is shown to the user in the chat text.
                Answers.Add(new()
                {
                    Text = new()
                    {
                        Text = "Ocurrio un error en el flujo " + e.Message
                    }
                });
                // Closing message added after the error.
                Answers.Add(new()
                {
                    Text = new()
                    {
                        Text = "Flujo terminado"
                    }
                });
                // Every error ends the dialog instead of repeating the step.
                Response_Api.Parameters = new()
                {
                    Status = -1
                };
                // Returns the error and closing messages.
                Response_Api.Answers = Answers;
                // Still an HTTP 200 response; only Status -1 marks the failure.
                return Ok(Response_Api);
            }
        }

    }
}
