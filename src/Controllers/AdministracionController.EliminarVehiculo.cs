/*
 * Runs a step-by-step chat conversation that deletes one vehicle registered to an address, with
 * Body.Status choosing the step and Parameters.Status in each reply naming the step the caller
 * should send next. The steps go 0 (pick a street), 1 (pick a house), 2 (list that address's
 * vehicles), 3 (confirm), 4 (delete or not) and 5 (restart or finish). Each choice is saved as a
 * T_Variables row keyed by chat, user, the flow name "Eliminar_Vehiculo" and a variable name
 * (Calle, Casa or Vehiculo), so later steps rebuild the address and vehicle from those rows
 * instead of from the request. A reply Status of -1 ends the conversation, and any exception is
 * turned into such a reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Fraccionamiento.Models;
using Microsoft.AspNetCore.Hosting;
using static Fraccionamiento.Classes.Return.Entry._List;

namespace Fraccionamiento.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public partial class AdministracionController : ControllerBase
    {
        /// <summary>
        /// EF Core context used by every step both to read addresses and vehicles and to store the
        /// per-chat variables; it comes from the constructor.
        /// </summary>
        private readonly DataDBContext db;

        /// <summary>
        /// ASP.NET Core dependency injection supplies the context when it creates the controller.
        /// </summary>
        public AdministracionController(DataDBContext context)
        {
            db = context;
        }

        #region EliminarVehiculo
        /// <summary>
        /// Answers POST api/Administracion/EliminarVehiculo; the same action serves every step, and
        /// the incoming Body.Status tells it which one.
        /// </summary>
        [HttpPost("[action]")]
        public async Task<ActionResult> EliminarVehiculo([FromBody] Classes.Message Body)
        {
            // Each branch fills Response_Api with Answers (messages), an optional Question (a list
            // of choices) and Parameters.Status (next step), then returns it with 200 OK, even on
            // errors.
            var Response_Api = new Classes.Return();
            var Answers = new List<Classes.Return.Message>();
            // Options is shared by the branches that build a dynamic list (streets, houses,
            // vehicles); the fixed Si/No branches build their own list instead.
            var Options = new List<Classes.Return.Entry._List._Options>();
            try
            {

                // Status 0 starts the flow and stores nothing; it only offers every distinct
                // street.
                if (Body.Status == 0)
                {

                    // Distinct street names in database order; the next lines reorder them so
                    // numeric names sort by value rather than as text.
                    var CallesAll = await db.T_Domicilios.Select(u => u.Calle).Distinct().OrderBy(u => u).ToListAsync();
                    // Names that parse as int are sorted by their integer value, so
                    // ["10","2","Norte"] yields ["2","10"] here and ["Norte"] on the next line. A
                    // value such as "12A", or a number too large for int, fails TryParse and falls
                    // into the non-numeric group.
                    List<string> CallesNumericas = CallesAll.Where(item => int.TryParse(item, out _)).OrderBy(item => int.Parse(item)).ToList();
                    // Non-numeric names keep the order the database query returned.
                    List<string> CallesLetras = CallesAll.Where(item => !int.TryParse(item, out _)).ToList();
                    // Numeric streets come first, then the rest: ["2","10","Norte"] in the example
                    // above.
                    List<string> CallesOrdenadas = CallesNumericas.Concat(CallesLetras).ToList();

                    foreach (var calle in CallesOrdenadas)
                    {
                        // Only Value is set, so the option's label is the street name itself.
                        Options.Add(new Classes.Return.Entry._List._Options
                        {
                            Value = calle
                        });
                    }

                    Response_Api.Question = new Classes.Return.Entry
                    {
                        List = new Classes.Return.Entry._List
                        {
                            Options = Options
                        }
                    };
                    Answers.Add(new Classes.Return.Message
                    {
                        Text = new Classes.Return.Message._Text
                        {
                            Text = $"Selecciona la calle"
                        }
                    });
                    Response_Api.Answers = Answers;
                    // Next request should arrive with Status 1, carrying the chosen street in
                    // Body.Text.
                    Response_Api.Parameters = new Classes.Return.Options
                    {
                        Status = 1
                    };
                    return Ok(Response_Api);
                }
                else if (Body.Status == 1)
                {
                    // Looks up any earlier Calle choice for this chat and user so a repeated run
                    // overwrites it instead of adding another row; if several exist,
                    // FirstOrDefault takes one of them.
                    var Calle = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Eliminar_Vehiculo" && u.Name == "Calle" && u.User == Body.Username).FirstOrDefaultAsync();

                    if (Calle == null)
                    {
                        Calle = new T_Variables
                        {
                            Chat = Body.Chatusername,
                            Flow = "Eliminar_Vehiculo",
                            Name = "Calle",
                            User = Body.Username,
                            Text = Body.Text
                        };
                        db.T_Variables.Add(Calle);
                    }
                    else
                    {
                        // Existing row is tracked by the context, so changing Text is enough for
                        // SaveChangesAsync to update it.
                        Calle.Text = Body.Text;
                    }

                    // Saves the street now because steps 2, 3 and 4 read it back from T_Variables
                    // rather than from the request.
                    await db.SaveChangesAsync();

                    // Houses are filtered by the street just received in Body.Text; a street with
                    // no addresses gives an empty option list.
                    var CasasAll = await db.T_Domicilios
                                        .Where(u => u.Calle == Body.Text)
                                        .Select(u => u.Casa)
                                        .Distinct()
                                        .OrderBy(u => u)
                                        .ToListAsync();
                    // Same numeric-first ordering as the street list, e.g. ["3","11","B"] for
                    // houses "11","3","B".
                    List<string> CasasNumericas = CasasAll.Where(item => int.TryParse(item, out _)).OrderBy(item => int.Parse(item)).ToList();
                    List<string> CasasLetras = CasasAll.Where(item => !int.TryParse(item, out _)).ToList();
                    List<string> CasasOrdenadas = CasasNumericas.Concat(CasasLetras).ToList();

                    foreach (var casa in CasasOrdenadas)
                    {
                        Options.Add(new Classes.Return.Entry._List._Options
                        {
                            Value = casa
                        });
                    }

                    Response_Api.Question = new Classes.Return.Entry
                    {
                        List = new Classes.Return.Entry._List
                        {
                            Options = Options
                        }
                    };
                    Answers.Add(new Classes.Return.Message
                    {
                        Text = new Classes.Return.Message._Text
                        {
                            Text = $"Selecciona el domicilio"
                        }
                    });
                    Response_Api.Answers = Answers;
                    // Next request should carry Status 2 and the chosen house in Body.Text.
                    Response_Api.Parameters = new Classes.Return.Options
                    {
                        Status = 2
                    };
                    return Ok(Response_Api);
                }
                else if (Body.Status == 2)
                {
                    // Upserts the Casa choice exactly as step 1 does for Calle.
                    var Casa = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Eliminar_Vehiculo" && u.Name == "Casa" && u.User == Body.Username).FirstOrDefaultAsync();

                    if (Casa == null)
                    {
                        Casa = new T_Variables
                        {
                            Chat = Body.Chatusername,
                            Flow = "Eliminar_Vehiculo",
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

                    // The house has to be saved before the address lookup only if later steps are
                    // to find it; steps 3 and 4 depend on it.
                    await db.SaveChangesAsync();

                    // Street comes from the row stored in step 1, since this request only carries
                    // the house.
                    var Calle = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Eliminar_Vehiculo" && u.Name == "Calle" && u.User == Body.Username).FirstOrDefaultAsync();
                    // An address is identified by the pair of street and house; the first match is
                    // used.
                    var Domicilio = await db.T_Domicilios.Where(U => U.Calle == Calle.Text && U.Casa == Casa.Text).FirstOrDefaultAsync();
                    // No address for that pair: the reply asks again with Status 2 but includes no
                    // option list, so the caller's next Body.Text is taken as a new house.
                    if (Domicilio == null)
                    {
                        Answers.Add(new Classes.Return.Message { Text = new Classes.Return.Message._Text { Text = "⚠️No se encontro el domicilio, selecciona el domicilio" } });
                        Response_Api.Answers = Answers;
                        Response_Api.Parameters = new Classes.Return.Options { Status = 2 };
                        return Ok(Response_Api);
                    }

                    // Every vehicle row linked to the address by Domicilio_ID.
                    var Domicilios_Vehiculos = await db.T_Domicilios_Vehiculos.Where(u => u.Domicilio_ID == Domicilio.ID).ToListAsync();

                    // With no vehicles there is nothing to delete, so the flow jumps straight to
                    // step 5 and asks whether to try another one.
                    if (Domicilios_Vehiculos.Count == 0)
                    {
                        Response_Api.Question = new Classes.Return.Entry
                        {
                            List = new Classes.Return.Entry._List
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
                        Answers.Add(new Classes.Return.Message
                        {
                            Text = new Classes.Return.Message._Text
                            {
                                Text = $"⚠️El domicilio no cuenta con vehiculos⚠️, es necesario agregarlos y asignarlo al domicilio primero, te gustaria eliminar otro vehiculo?"
                            }
                        });
                        Response_Api.Answers = Answers;
                        Response_Api.Parameters = new Classes.Return.Options
                        {
                            Status = 5
                        };
                        return Ok(Response_Api);
                    }
                    else
                    {
                        foreach (var vehiculo in Domicilios_Vehiculos)
                        {
                            // Text shows plates, type, model and colour joined by spaces for the
                            // user, while Value holds only the plates, which is what step 3
                            // receives and matches on.
                            Options.Add(new Classes.Return.Entry._List._Options
                            {
                                Text = vehiculo.Placas + " " + vehiculo.Tipo + " " + vehiculo.Modelo + " " + vehiculo.Color,
                                Value = vehiculo.Placas
                            });
                        }

                        Response_Api.Question = new Classes.Return.Entry
                        {
                            List = new Classes.Return.Entry._List
                            {
                                Options = Options
                            }
                        };
                        Answers.Add(new Classes.Return.Message
                        {
                            Text = new Classes.Return.Message._Text
                            {
                                Text = $"Cual es el vehiculo que buscas eliminar?"
                            }
                        });
                        Response_Api.Answers = Answers;
                        // Next request should carry Status 3 with the chosen plates.
                        Response_Api.Parameters = new Classes.Return.Options
                        {
                            Status = 3
                        };
                        return Ok(Response_Api);
                    }
                }
                else if (Body.Status == 3)
                {
                    // Upserts the Vehiculo choice, holding the plates sent from step 2's list.
                    var Vehiculo = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Eliminar_Vehiculo" && u.Name == "Vehiculo" && u.User == Body.Username).FirstOrDefaultAsync();

                    if (Vehiculo == null)
                    {
                        Vehiculo = new T_Variables
                        {
                            Chat = Body.Chatusername,
                            Flow = "Eliminar_Vehiculo",
                            Name = "Vehiculo",
                            User = Body.Username,
                            Text = Body.Text
                        };
                        db.T_Variables.Add(Vehiculo);
                    }
                    else
                    {
                        Vehiculo.Text = Body.Text;
                    }

                    await db.SaveChangesAsync();

                    // Street and house are read back from steps 1 and 2 to rebuild the address,
                    // because this request carries only the plates.
                    var Casa = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Eliminar_Vehiculo" && u.Name == "Casa" && u.User == Body.Username).FirstOrDefaultAsync();
                    var Calle = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Eliminar_Vehiculo" && u.Name == "Calle" && u.User == Body.Username).FirstOrDefaultAsync();
                    var Domicilio = await db.T_Domicilios.Where(U => U.Calle == Calle.Text && U.Casa == Casa.Text).FirstOrDefaultAsync();
                    // Matches on both the address and the plates, so plates that belong only to
                    // another address are not found here.
                    var VehiculoRegistrado = await db.T_Domicilios_Vehiculos.Where(u => u.Domicilio_ID == Domicilio.ID && u.Placas == Vehiculo.Text).FirstOrDefaultAsync();
                    // No such vehicle at this address: stays on step 3 so the caller sends the
                    // plates again; no list is sent with this reply.
                    if (VehiculoRegistrado == null)
                    {
                        Answers.Add(new Classes.Return.Message { Text = new Classes.Return.Message._Text { Text = "⚠️No se encontro el vehiculo, selecciona el vehiculo" } });
                        Response_Api.Answers = Answers;
                        Response_Api.Parameters = new Classes.Return.Options { Status = 3 };
                        return Ok(Response_Api);
                    }

                    // Si/No choice for the confirmation; step 4 acts only on the exact text "Si".
                    Response_Api.Question = new Classes.Return.Entry
                    {
                        List = new Classes.Return.Entry._List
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
                    // Vehicle fields are HTML-encoded before they go into the message text.
                    Answers.Add(new Classes.Return.Message
                    {
                        Text = new Classes.Return.Message._Text
                        {
                            Text = $"Esta seguro de eliminar el vehiculo {System.Net.WebUtility.HtmlEncode(VehiculoRegistrado.Placas)} {System.Net.WebUtility.HtmlEncode(VehiculoRegistrado.Tipo)} {System.Net.WebUtility.HtmlEncode(VehiculoRegistrado.Modelo)} {System.Net.WebUtility.HtmlEncode(VehiculoRegistrado.Color)}?, que opcion te interesa"
                        }
                    });
                    Response_Api.Answers = Answers;
                    Response_Api.Parameters = new Classes.Return.Options
                    {
                        Status = 4
                    };
                    // Next request should carry Status 4 with the user's Si or No.
                    return Ok(Response_Api);
                }
                else if (Body.Status == 4)
                {
                    // Comparison is exact and case-sensitive, so "si", "SI" or any other text
                    // takes the no-delete branch.
                    if (Body.Text == "Si")
                    {
                        // Address and plates are resolved again from the stored variables, since
                        // the request body here holds only "Si".
                        var Casa = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Eliminar_Vehiculo" && u.Name == "Casa" && u.User == Body.Username).FirstOrDefaultAsync();
                        var Calle = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Eliminar_Vehiculo" && u.Name == "Calle" && u.User == Body.Username).FirstOrDefaultAsync();
                        var Domicilio = await db.T_Domicilios.Where(U => U.Calle == Calle.Text && U.Casa == Casa.Text).FirstOrDefaultAsync();
                        var Vehiculo = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Eliminar_Vehiculo" && u.Name == "Vehiculo" && u.User == Body.Username).FirstOrDefaultAsync();
                        // Same address-and-plates lookup as step 3; the row found is the one that
                        // step confirmed to the user.
                        var VehiculoRegistrado = await db.T_Domicilios_Vehiculos.Where(u => u.Domicilio_ID == Domicilio.ID && u.Placas == Vehiculo.Text).FirstOrDefaultAsync();

                        // Marks the vehicle row for deletion; SaveChangesAsync on the next line
                        // issues the DELETE.
                        db.T_Domicilios_Vehiculos.Remove(VehiculoRegistrado);
                        await db.SaveChangesAsync();

                        // After deletion the user is asked whether to remove another vehicle,
                        // answered in step 5.
                        Response_Api.Question = new Classes.Return.Entry
                        {
                            List = new Classes.Return.Entry._List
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
                        Answers.Add(new Classes.Return.Message
                        {
                            Text = new Classes.Return.Message._Text
                            {
                                Text = $"✅El vehiculo fue eliminado correctamente✅, le gustaria eliminar otro vehiculo?"
                            }
                        });
                        Response_Api.Answers = Answers;
                        Response_Api.Parameters = new Classes.Return.Options
                        {
                            Status = 5
                        };
                        return Ok(Response_Api);
                    }
                    else
                    {
                        // Nothing is removed on this branch; the stored variables stay as they
                        // were and are overwritten if the flow restarts.
                        Answers.Add(new Classes.Return.Message
                        {
                            Text = new Classes.Return.Message._Text
                            {
                                Text = $"⚠️No se elimino el vehiculo, le gustaria eliminar algun otro vehiculo?"
                            }
                        });
                        Response_Api.Question = new Classes.Return.Entry
                        {
                            List = new Classes.Return.Entry._List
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
                        Response_Api.Answers = Answers;
                        Response_Api.Parameters = new Classes.Return.Options
                        {
                            Status = 5
                        };
                        return Ok(Response_Api);
                    }
                }
                else if (Body.Status == 5)
                {
                    // "Si" restarts the flow at street selection, giving the same reply as step 0
                    // with Status 1; the T_Variables rows are not cleared but overwritten by steps
                    // 1 to 3.
                    if (Body.Text == "Si")
                    {
                        var CallesAll = await db.T_Domicilios.Select(u => u.Calle).Distinct().OrderBy(u => u).ToListAsync();
                        // Numeric-first street ordering, identical to step 0.
                        List<string> CallesNumericas = CallesAll.Where(item => int.TryParse(item, out _)).OrderBy(item => int.Parse(item)).ToList();
                        List<string> CallesLetras = CallesAll.Where(item => !int.TryParse(item, out _)).ToList();
                        List<string> CallesOrdenadas = CallesNumericas.Concat(CallesLetras).ToList();

                        foreach (var calle in CallesOrdenadas)
                        {
                            Options.Add(new Classes.Return.Entry._List._Options
                            {
                                Value = calle
                            });
                        }

                        Response_Api.Question = new Classes.Return.Entry
                        {
                            List = new Classes.Return.Entry._List
                            {
                                Options = Options
                            }
                        };
                        Answers.Add(new Classes.Return.Message
                        {
                            Text = new Classes.Return.Message._Text
                            {
                                Text = $"Selecciona la calle"
                            }
                        });
                        Response_Api.Answers = Answers;
                        Response_Api.Parameters = new Classes.Return.Options
                        {
                            Status = 1
                        };
                        return Ok(Response_Api);
                    }
                    else
                    {
                        // Any answer other than "Si" ends the flow; no Question is sent and Status
                        // -1 marks the end.
                        Answers.Add(new Classes.Return.Message
                        {
                            Text = new Classes.Return.Message._Text
                            {
                                Text = $"Flujo terminado"
                            }
                        });
                        Response_Api.Parameters = new Classes.Return.Options
                        {
                            Status = -1
                        };
                        Response_Api.Answers = Answers;
                        return Ok(Response_Api);
                    }
                }
                else
                {
                    // Any other Status value, including -1 if the caller sends it back, ends the
                    // flow with the same closing message.
                    Answers.Add(new Classes.Return.Message
                    {
                        Text = new Classes.Return.Message._Text
                        {
                            Text = $"Flujo terminado"
                        }
                    });
                    Response_Api.Parameters = new Classes.Return.Options
                    {
                        Status = -1
                    };
                    Response_Api.Answers = Answers;
                    return Ok(Response_Api);
                }
            }
            catch (Exception e)
            {
                // Exception text is shown to the chat user, followed by the closing message, and
                // Status -1 ends the flow; the response is still 200 OK.
                Answers.Add(new Classes.Return.Message
                {
                    Text = new Classes.Return.Message._Text
                    {
                        Text = $"Ocurrio un error en el flujo {e.Message}"
                    }
                });
                Answers.Add(new Classes.Return.Message
                {
                    Text = new Classes.Return.Message._Text
                    {
                        Text = $"Flujo terminado"
                    }
                });
                Response_Api.Parameters = new Classes.Return.Options
                {
                    Status = -1
                };
                Response_Api.Answers = Answers;
                return Ok(Response_Api);
            }
        }
        #endregion
    }
}
