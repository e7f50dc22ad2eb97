/*
 * Runs a step-by-step chat conversation that registers a vehicle against a home in the
 * condominium. Each request carries a Status naming the step the client is on. The method handles
 * only that step and returns the next Status in Parameters, so the client must send it back with
 * the user's reply in Text. Answers from earlier steps (street, house, brand, color, plates, type)
 * are stored as T_Variables rows keyed by chat, user and the flow name "Vehiculos_Crear", and
 * later steps read them back. A confirmed run inserts a T_Domicilios_Vehiculos row linked to the
 * matched T_Domicilios home, and Status -1 marks the end of the flow.
 */
using Fraccionamiento.Classes;
using Fraccionamiento.Models;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Claims;

namespace Fraccionamiento.Controllers
{
    public partial class AdministracionController : ControllerBase
    {


        /// <summary>
        /// The route segment comes from the action name, so the endpoint is the method name under
        /// the controller's route. Each call is one turn of the conversation: the step is picked by
        /// Body.Status, and every step returns 200 OK with its messages, an optional question and
        /// the next Status.
        /// </summary>
        [HttpPost("[action]")]
        public async Task<ActionResult> CrearVehiculos([FromBody] Message Body)
        {
            //SEMAFOROS
            //0 incio
            //1 calle
            //2 casa
            //3 marca
            //4 color
            //5 placas
            //6 tipo (automovil o motocicleta)
            //7 confirmacion (si o no)
            //8 registrar otro (si o no)
            //-1 fin
            Return Response_Api = new Return();
            // Messages shown to the user in this turn. Both lists are created fresh on each
            // request, so options from one turn never carry into the next.
            List<Return.Message> Answers = new List<Return.Message>();
            // Choices for a pick-list question. Only the branch that runs fills this list, so a
            // response offers only that step's options.
            List<Return.Entry._List._Options> Options = new List<Return.Entry._List._Options>();
            try
            {
                // Step 0 reads nothing from the body. It shows the privacy notice and offers the
                // list of streets.
                if (Body.Status == 0)
                {



                    //CALLES
                    var calles = await db.T_Domicilios.Select(u => u.Calle).Distinct().OrderBy(u => u).ToListAsync();

                    // Separar los valores numéricos y no numéricos
                    var callesNumericas = calles.Where(item => int.TryParse(item, out _)).OrderBy(item => int.Parse(item)).ToList();
                    // Numeric street names are ordered by integer value and the rest keep the
                    // database's text order. Example: "10", "2" and "Norte" come back from the
                    // database as "10", "2", "Norte" and are sent as "2", "10", "Norte". A value
                    // too large for int, or a null street, fails TryParse and joins the
                    // non-numeric group.
                    var callesNoNumericas = calles.Where(item => !int.TryParse(item, out _)).ToList();

                    // Combinar los valores: primero los numéricos en orden, luego los no numéricos
                    var callesOrdenadas = callesNumericas.Concat(callesNoNumericas).ToList();

                    // Each option's Value is the exact text the client returns as Body.Text at
                    // step 1, where it is stored and matched against T_Domicilios.Calle.
                    foreach (string item in callesOrdenadas)
                    {
                        Options.Add(new Return.Entry._List._Options { Value = item });
                    }

                    // A List question lets the client offer a fixed set of choices instead of free
                    // text.
                    Response_Api.Question = new Return.Entry
                    {
                        List = new Return.Entry._List
                        {
                            Options = Options,
                        }
                    };

                    // The consent notice goes out before any personal data is asked for.
                    Answers.Add(new Return.Message
                    {
                        Text = new Return.Message._Text
                        {
                            Text = "Al continuar con el llenado de la información en la encuesta actual, usted autoriza el uso de sus datos personales y los de su vehículo exclusivamente para fines internos del condominio, incluyendo gestión de acceso, seguridad y comunicaciones internas, consulte el aviso de privacidad adjunto"
                        }

                    });
                    // The relative path is resolved against the process's current working
                    // directory, and the file is read on every step-0 call. If it is missing, the
                    // exception goes to the catch block and the flow ends with status -1.
                    Answers.Add(new Return.Message
                    {
                        Pdf = new Return.Message._Pdf
                        {
                            FileName = "Aviso de privacidad.pdf",
                            Content = await System.IO.File.ReadAllBytesAsync("Files/Aviso de privacidad.pdf")
                        }
                    });

                    // The Helper carries the same notice text and PDF again, separately from the
                    // messages. The file is read from disk a second time here.
                    Response_Api.Helper = new Return.Tools
                    {
                        Toolkits = new List<Return.Tools.Toolkit>
                {
                    new Return.Tools.Toolkit
                    {
                        Text = new Return.Tools.Toolkit._Text
                        {
                            Text = "Al continuar con el llenado de la información en la encuesta actual, usted autoriza el uso de sus datos personales y los de su vehículo exclusivamente para fines internos del condominio, incluyendo gestión de acceso, seguridad y comunicaciones internas, consulte el aviso de privacidad adjunto"
                        }
                    },
                    new Return.Tools.Toolkit
                    {
                        Pdf = new Return.Tools.Toolkit._Pdf
                        {
                            FileName = "Aviso de privacidad.pdf",
                            Content = await System.IO.File.ReadAllBytesAsync("Files/Aviso de privacidad.pdf")
                        }
                    }
                }
                    };

                    // This prompt is added after the notice and the PDF, so it is the last message
                    // the user sees.
                    Answers.Add(new Return.Message
                    {
                        Text = new Return.Message._Text
                        {
                            Text = "Selecciona tu calle"
                        }

                    });
                    Response_Api.Answers = Answers;

                    // Status 1 tells the client to send the chosen street back with status 1.
                    Response_Api.Parameters = new Return.Options
                    {
                        Status = 1
                    };



                    return Ok(Response_Api);
                }
                // Step 1. Body.Text is the chosen street. It is stored first, and then the houses
                // on that street are listed.
                if (Body.Status == 1)
                {
                    // Each flow variable is one row identified by chat, flow, name and user.
                    // FirstOrDefault takes the first row if several match.
                    var Calle = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Vehiculos_Crear" && u.Name == "Calle" && u.User == Body.Username).FirstOrDefaultAsync();
                    if (Calle == null)
                    {
                        // On the first run for this chat and user, the row does not exist yet, so
                        // it is created.
                        Calle = new T_Variables
                        {
                            Chat = Body.Chatusername,
                            Flow = "Vehiculos_Crear",
                            Name = "Calle",
                            User = Body.Username,
                            Text = Body.Text
                        };
                        db.T_Variables.Add(Calle);
                    }
                    else
                    {
                        // On later runs the existing row is overwritten. Repeating the flow
                        // therefore replaces earlier answers instead of adding rows.
                        Calle.Text = Body.Text;
                    }
                    // The value is saved now because the next request is a separate call and can
                    // only get it back from the database.
                    await db.SaveChangesAsync();

                    // Houses are filtered by the exact street text received. If the text matches
                    // no street, the list is empty, but the flow still moves on to step 2.
                    var casas = await db.T_Domicilios.Where(u => u.Calle == Body.Text).Select(u => u.Casa).Distinct().OrderBy(u => u).ToListAsync();

                    // Separar los valores numéricos y no numéricos
                    var casasNumericas = casas.Where(item => int.TryParse(item, out _)).OrderBy(item => int.Parse(item)).ToList();
                    // Houses use the same order as streets: numbers first by value, then the rest.
                    // Example: "3A", "12", "4" become "4", "12", "3A".
                    var casasNoNumericas = casas.Where(item => !int.TryParse(item, out _)).ToList();

                    // Combinar los valores: primero los numéricos en orden, luego los no numéricos
                    var casasOrdenadas = casasNumericas.Concat(casasNoNumericas).ToList();


                    foreach (string item in casasOrdenadas)
                    {
                        Options.Add(new Return.Entry._List._Options { Value = item });
                    }

                    Response_Api.Question = new Return.Entry
                    {
                        List = new Return.Entry._List
                        {
                            Options = Options,
                        }
                    };
                    Answers.Add(new Return.Message
                    {
                        Text = new Return.Message._Text
                        {
                            Text = "Selecciona tu domicilio"
                        }

                    });
                    Response_Api.Answers = Answers;

                    // The next reply (the chosen house) must come back with status 2.
                    Response_Api.Parameters = new Return.Options
                    {
                        Status = 2
                    };



                    return Ok(Response_Api);
                }
                // Step 2 stores the house as received. Whether the street and house match a real
                // home is checked only at step 3.
                if (Body.Status == 2)
                {

                    var Casa = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Vehiculos_Crear" && u.Name == "Casa" && u.User == Body.Username).FirstOrDefaultAsync();
                    if (Casa == null)
                    {
                        Casa = new T_Variables
                        {
                            Chat = Body.Chatusername,
                            Flow = "Vehiculos_Crear",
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
                    await db.SaveChangesAsync();
                    // An Input question asks for free text. The placeholder is only a hint shown
                    // to the user.
                    Response_Api.Question = new Return.Entry
                    {
                        Input = new Return.Entry._Input()
                        {
                            Text = new Return.Entry._Input._Text()
                            {
                                Placeholder = "Ejemplo Ford Fusion"
                            }
                        }
                    };


                    Answers.Add(new Return.Message
                    {
                        Text = new Return.Message._Text
                        {
                            Text = "Comparteme porfavor la marca del vehiculo"
                        }

                    });
                    Response_Api.Answers = Answers;

                    // The next reply (the brand) must come back with status 3.
                    Response_Api.Parameters = new Return.Options
                    {
                        Status = 3
                    };



                    return Ok(Response_Api);
                }
                // Step 3. Body.Text is the vehicle brand, but it is stored only after the stored
                // street and house resolve to a home.
                if (Body.Status == 3)
                {
                    var Calle = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Vehiculos_Crear" && u.Name == "Calle" && u.User == Body.Username).FirstOrDefaultAsync();
                    var Casa = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Vehiculos_Crear" && u.Name == "Casa" && u.User == Body.Username).FirstOrDefaultAsync();
                    // The home is found by matching both stored texts exactly against
                    // T_Domicilios.
                    var Domicilio = await db.T_Domicilios.Where(U => U.Calle == Calle.Text && U.Casa == Casa.Text).FirstOrDefaultAsync();
                    // If no home matches, the brand is not saved and the client returns to status
                    // 2 with no Question set. The next reply is then treated as a house choice
                    // again.
                    if (Domicilio == null)
                    {
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "⚠️No se encontro el domicilio, selecciona el domicilio" } });
                        Response_Api.Answers = Answers;
                        Response_Api.Parameters = new Return.Options { Status = 2 };
                        return Ok(Response_Api);
                    }


                    // The brand gets the same upsert as the other variables, keyed by name
                    // "Marca".
                    var Marca = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Marca" && u.Flow == "Vehiculos_Crear" && u.User == Body.Username).FirstOrDefaultAsync();
                    if (Marca == null)
                    {
                        Marca = new T_Variables
                        {
                            Chat = Body.Chatusername,
                            Flow = "Vehiculos_Crear",
                            User = Body.Username,
                            Name = "Marca",
                            Text = Body.Text
                        };
                        db.T_Variables.Add(Marca);
                    }
                    else
                    {
                        Marca.Text = Body.Text;
                    }
                    await db.SaveChangesAsync();

                    Answers.Add(new Return.Message
                    {
                        Text = new Return.Message._Text
                        {
                            Text = "¿Cual es el color del vehiculo?"
                        }

                    });
                    // Free-text input for the color, which is stored at step 4.
                    Response_Api.Question = new Return.Entry
                    {
                        Input = new Return.Entry._Input()
                        {
                            Text = new Return.Entry._Input._Text()
                            {
                                Placeholder = "Ejemplo Rojo"
                            }
                        }
                    };
                    Response_Api.Answers = Answers;

                    // The next reply (the color) must come back with status 4.
                    Response_Api.Parameters = new Return.Options
                    {
                        Status = 4
                    };



                    return Ok(Response_Api);
                }
                // Step 4 stores the color as received and then asks for the plates.
                if (Body.Status == 4)
                {
                    var Calle = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Vehiculos_Crear" && u.Name == "Calle" && u.User == Body.Username).FirstOrDefaultAsync();
                    var Casa = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Vehiculos_Crear" && u.Name == "Casa" && u.User == Body.Username).FirstOrDefaultAsync();
                    var Domicilio = await db.T_Domicilios.Where(U => U.Calle == Calle.Text && U.Casa == Casa.Text).FirstOrDefaultAsync();

                    // The color uses the same upsert, keyed by name "Color".
                    var Color = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Color" && u.Flow == "Vehiculos_Crear" && u.User == Body.Username).FirstOrDefaultAsync();
                    if (Color == null)
                    {
                        Color = new T_Variables
                        {
                            Chat = Body.Chatusername,
                            Flow = "Vehiculos_Crear",
                            User = Body.Username,
                            Name = "Color",
                            Text = Body.Text
                        };
                        db.T_Variables.Add(Color);
                    }
                    else
                    {
                        Color.Text = Body.Text;
                    }
                    await db.SaveChangesAsync();

                    Answers.Add(new Return.Message
                    {
                        Text = new Return.Message._Text
                        {
                            Text = "¿Cuales son las placas?"
                        }

                    });
                    Response_Api.Question = new Return.Entry
                    {
                        Input = new Return.Entry._Input()
                        {
                            Text = new Return.Entry._Input._Text()
                            {
                                Placeholder = "Ejemplo SRFPO54"
                            }
                        }
                    };
                    Response_Api.Answers = Answers;

                    // The next reply (the plates) must come back with status 5.
                    Response_Api.Parameters = new Return.Options
                    {
                        Status = 5
                    };



                    return Ok(Response_Api);
                }
                // Step 5. Body.Text is the plate number. It is stored only if the same home has no
                // vehicle with those plates yet.
                if (Body.Status == 5)
                {
                    var Calle = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Vehiculos_Crear" && u.Name == "Calle" && u.User == Body.Username).FirstOrDefaultAsync();
                    var Casa = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Vehiculos_Crear" && u.Name == "Casa" && u.User == Body.Username).FirstOrDefaultAsync();
                    var Domicilio = await db.T_Domicilios.Where(U => U.Calle == Calle.Text && U.Casa == Casa.Text).FirstOrDefaultAsync();

                    // The duplicate check is limited to the resolved home. Example: if "ABC123" is
                    // already registered to home 7, it is rejected for home 7 but would pass this
                    // check for home 8.
                    var Placas_Check = await db.T_Domicilios_Vehiculos.Where(u =>u.Placas == Body.Text && u.Domicilio_ID == Domicilio.ID ).FirstOrDefaultAsync();
                    // On a duplicate the plates are not stored, the status stays 5 and the same
                    // input is asked for again, so the user can retry.
                    if(Placas_Check != null)
                    {
                        // The plates are HTML-encoded because these chat texts carry HTML markup
                        // (the step-6 summary uses <br>). Encoding makes the value display
                        // literally.
                        Answers.Add(new Return.Message
                        {
                            Text = new Return.Message._Text
                            {
                                Text = "Ya se encuentra el vehiculo registrado con placas "+ System.Net.WebUtility.HtmlEncode(Placas_Check.Placas)+ ", intente de nuevo porfavor"
                            }

                        });
                        Response_Api.Question = new Return.Entry
                        {
                            Input = new Return.Entry._Input()
                            {
                                Text = new Return.Entry._Input._Text()
                                {
                                    Placeholder = "Ejemplo SRFPO54"
                                }
                            }
                        };
                        Response_Api.Answers = Answers;

                        Response_Api.Parameters = new Return.Options
                        {
                            Status = 5
                        };



                        return Ok(Response_Api);
                    }

                    // The plates are upserted under name "Placas" only after they pass the
                    // duplicate check.
                    var Placas = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Placas" && u.Flow == "Vehiculos_Crear" && u.User == Body.Username).FirstOrDefaultAsync();
                    if (Placas == null)
                    {
                        Placas = new T_Variables
                        {
                            Chat = Body.Chatusername,
                            Flow = "Vehiculos_Crear",
                            User = Body.Username,
                            Name = "Placas",
                            Text = Body.Text
                        };
                        db.T_Variables.Add(Placas);
                    }
                    else
                    {
                        Placas.Text = Body.Text;
                    }
                    await db.SaveChangesAsync();

                    Answers.Add(new Return.Message
                    {
                        Text = new Return.Message._Text
                        {
                            Text = "¿Es Automovil o Motocicleta?"
                        }

                    });
                    // Value is what the client sends back and what step 6 stores. Text is the
                    // label the user sees, with an emoji.
                    Options.Add(new Return.Entry._List._Options { Value = "Automovil", Text = "Automovil 🚗" });
                    Options.Add(new Return.Entry._List._Options { Value = "Motocicleta", Text = "Motocicleta 🛵" });
                    Response_Api.Question = new Return.Entry
                    {
                        List = new Return.Entry._List
                        {
                            Options = Options,
                        }
                    };
                    Response_Api.Answers = Answers;

                    // The next reply (the vehicle type) must come back with status 6.
                    Response_Api.Parameters = new Return.Options
                    {
                        Status = 6
                    };



                    return Ok(Response_Api);
                }
                // Step 6 stores the type as received, then reads back every stored answer to build
                // a summary for confirmation.
                if (Body.Status == 6)
                {
                    var Tipo = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Tipo" && u.Flow == "Vehiculos_Crear" && u.User == Body.Username).FirstOrDefaultAsync();
                    if (Tipo == null)
                    {
                        Tipo = new T_Variables
                        {
                            Chat = Body.Chatusername,
                            Flow = "Vehiculos_Crear",
                            User = Body.Username,
                            Name = "Tipo",
                            Text = Body.Text
                        };
                        db.T_Variables.Add(Tipo);
                    }
                    else
                    {
                        Tipo.Text = Body.Text;
                    }
                    // The type is saved before the re-read below, so the summary shows the value
                    // just received.
                    await db.SaveChangesAsync();


                    // Nothing is kept in memory between requests, so street and house are read
                    // again to find the home for the summary.
                    var Calle = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Vehiculos_Crear" && u.Name == "Calle" && u.User == Body.Username).FirstOrDefaultAsync();
                    var Casa = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Vehiculos_Crear" && u.Name == "Casa" && u.User == Body.Username).FirstOrDefaultAsync();
                    var Domicilio = await db.T_Domicilios.Where(U => U.Calle == Calle.Text && U.Casa == Casa.Text).FirstOrDefaultAsync();

                    // Brand, color and plates come from the rows written at steps 3 to 5 of this
                    // or an earlier run.
                    var Marca = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Marca" && u.Flow == "Vehiculos_Crear" && u.User == Body.Username).FirstOrDefaultAsync();
                    var Color = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Color" && u.Flow == "Vehiculos_Crear" && u.User == Body.Username).FirstOrDefaultAsync();
                    var Placas = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Placas" && u.Flow == "Vehiculos_Crear" && u.User == Body.Username).FirstOrDefaultAsync();

                    // Street and house are shown from the matched home row rather than the stored
                    // texts. Each value is HTML-encoded because the text is joined with <br>
                    // markup.
                    Answers.Add(new Return.Message
                    {
                        Text = new Return.Message._Text
                        {
                            Text = "El registro del nuevo vehiculo sera el siguiente"
                            + "<br><br>🛣Calle: " + System.Net.WebUtility.HtmlEncode(Domicilio.Calle)
                            + "<br>🏠Casa: " + System.Net.WebUtility.HtmlEncode(Domicilio.Casa)
                            + "<br>🛻Marca: " + System.Net.WebUtility.HtmlEncode(Marca.Text)
                            + "<br>🎨Color: " + System.Net.WebUtility.HtmlEncode(Color.Text)
                            + "<br>🔖Placas: " + System.Net.WebUtility.HtmlEncode(Placas.Text)
                            + "<br>📜Tipo: " + System.Net.WebUtility.HtmlEncode(Tipo.Text)
                            + "<br><br>¿Esta seguro de registrar el nuevo vehiculo?"
                        }

                    });
                    // Step 7 compares the reply exactly against "Si".
                    Options.Add(new Return.Entry._List._Options { Value = "Si" });
                    Options.Add(new Return.Entry._List._Options { Value = "No" });
                    Response_Api.Question = new Return.Entry
                    {
                        List = new Return.Entry._List
                        {
                            Options = Options,
                        }
                    };
                    Response_Api.Answers = Answers;

                    // The next reply (confirmation) must come back with status 7.
                    Response_Api.Parameters = new Return.Options
                    {
                        Status = 7
                    };



                    return Ok(Response_Api);
                }
                // Step 7 acts on the confirmation. Both outcomes lead to step 8.
                if (Body.Status == 7)
                {
                    // This is an exact, case-sensitive comparison: "si", "SI" or a null Text all
                    // take the branch that does not register.
                    if (Body.Text == "Si")
                    {
                        // Every value is read again from T_Variables, because this request has
                        // only the confirmation text.
                        var Calle = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Vehiculos_Crear" && u.Name == "Calle" && u.User == Body.Username).FirstOrDefaultAsync();
                        var Casa = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Vehiculos_Crear" && u.Name == "Casa" && u.User == Body.Username).FirstOrDefaultAsync();
                        var Domicilio = await db.T_Domicilios.Where(U => U.Calle == Calle.Text && U.Casa == Casa.Text).FirstOrDefaultAsync();

                        var Marca = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Marca" && u.Flow == "Vehiculos_Crear" && u.User == Body.Username).FirstOrDefaultAsync();
                        var Color = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Color" && u.Flow == "Vehiculos_Crear" && u.User == Body.Username).FirstOrDefaultAsync();
                        var Placas = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Placas" && u.Flow == "Vehiculos_Crear" && u.User == Body.Username).FirstOrDefaultAsync();
                        var Tipo = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Tipo" && u.Flow == "Vehiculos_Crear" && u.User == Body.Username).FirstOrDefaultAsync();

                        // The stored brand goes into the Modelo column, and the vehicle is linked
                        // to the home through its ID.
                        var Vehiculo = new T_Domicilios_Vehiculos
                        {
                            Modelo = Marca.Text,
                            Color = Color.Text,
                            Placas = Placas.Text,
                            Tipo = Tipo.Text,
                            Domicilio_ID = Domicilio.ID
                        };
                        // Only the vehicle row is inserted here. The flow's T_Variables rows are
                        // not deleted by this method and stay until a later run overwrites them.
                        db.T_Domicilios_Vehiculos.Add(Vehiculo);
                        await db.SaveChangesAsync();

                        Answers.Add(new Return.Message
                        {
                            Text = new Return.Message._Text
                            {
                                Text = "✅El vehiculo fue registrado con exito✅, le gustaria realizar el registro de otro vehiculo?"
                            }

                        });
                        // Offering Si/No here lets step 8 decide whether to start another
                        // registration.
                        Options.Add(new Return.Entry._List._Options { Value = "Si" });
                        Options.Add(new Return.Entry._List._Options { Value = "No" });
                        Response_Api.Question = new Return.Entry
                        {
                            List = new Return.Entry._List
                            {
                                Options = Options,
                            }
                        };
                        Response_Api.Answers = Answers;

                        // Status 8 makes the next reply decide between looping back and ending.
                        Response_Api.Parameters = new Return.Options
                        {
                            Status = 8
                        };



                        return Ok(Response_Api);



                    }
                    else
                    {

                        // Nothing is written to T_Domicilios_Vehiculos in this branch. The stored
                        // answers stay as they are.
                        Answers.Add(new Return.Message
                        {
                            Text = new Return.Message._Text
                            {
                                Text = "❌No se hizo el registro❌, ¿Le gustaria registrar otro residente?"
                            }

                        });
                        Options.Add(new Return.Entry._List._Options { Value = "Si" });
                        Options.Add(new Return.Entry._List._Options { Value = "No" });
                        Response_Api.Question = new Return.Entry
                        {
                            List = new Return.Entry._List
                            {
                                Options = Options,
                            }
                        };
                        Response_Api.Answers = Answers;

                        // The cancel branch also moves to status 8, so both confirmation outcomes
                        // lead to the same choice.
                        Response_Api.Parameters = new Return.Options
                        {
                            Status = 8
                        };



                        return Ok(Response_Api);
                    }
                }
                // Step 8 decides whether to register another vehicle, using the same exact "Si"
                // comparison as step 7.
                if (Body.Status == 8)
                {
                    // Restarting goes straight to the street list with status 1. The privacy
                    // notice and PDF from step 0 are not sent again.
                    if(Body.Text == "Si")
                    {
                        // The street list is built the same way as at step 0: numeric names by
                        // value first, then the rest.
                        var calles = await db.T_Domicilios.Select(u => u.Calle).Distinct().OrderBy(u => u).ToListAsync();

                        // Separar los valores numéricos y no numéricos
                        var callesNumericas = calles.Where(item => int.TryParse(item, out _)).OrderBy(item => int.Parse(item)).ToList();
                        var callesNoNumericas = calles.Where(item => !int.TryParse(item, out _)).ToList();

                        // Combinar los valores: primero los numéricos en orden, luego los no numéricos
                        var callesOrdenadas = callesNumericas.Concat(callesNoNumericas).ToList();

                        foreach (string item in callesOrdenadas)
                        {
                            Options.Add(new Return.Entry._List._Options { Value = item });
                        }

                        Response_Api.Question = new Return.Entry
                        {
                            List = new Return.Entry._List
                            {
                                Options = Options,
                            }
                        };
                        Answers.Add(new Return.Message
                        {
                            Text = new Return.Message._Text
                            {
                                Text = "Selecciona tu calle"
                            }

                        });
                        Response_Api.Answers = Answers;

                        // Status 1 loops the conversation back to the street choice. The stored
                        // variables are overwritten one by one as the user answers again.
                        Response_Api.Parameters = new Return.Options
                        {
                            Status = 1
                        };

                        return Ok(Response_Api);
                    }
                    // Any reply other than "Si" ends the flow.
                    Answers.Add(new Return.Message
                    {
                        Text = new Return.Message._Text
                        {
                            Text = "Flujo terminado"
                        }

                    });
                    // Status -1 tells the client the conversation is over.
                    Response_Api.Parameters = new Return.Options
                    {
                        Status = -1
                    };
                    Response_Api.Answers = Answers;
                    return Ok(Response_Api);

                }




                // This is reached only when Body.Status is outside 0 to 8, for example 9 or a -1
                // sent back after the flow ended. It ends the flow the same way step 8 does.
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
            catch (Exception ex)
            {
                // Any exception thrown in any step, such as a missing PDF or a failing database
                // call, is reported to the user with its message. The response is still 200 OK,
                // with status -1 ending the flow.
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
                // Status -1 after an error: the next request must start again at status 0. Answers
                // saved in earlier steps stay in T_Variables.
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
