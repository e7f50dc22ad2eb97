/*
 * Runs a step-by-step chat conversation that lets a user pick a street and house and then set that
 * residence's delinquency flag (Morosidad) in T_Domicilios. The incoming Body.Status selects the
 * step, and each reply puts the next step number in Parameters.Status, so the client must send
 * that number back on its next call. Step 0 lists streets, step 1 saves the chosen street and
 * lists its houses, step 2 saves the house and offers the two statuses, step 3 writes the flag,
 * and step 4 either restarts at step 1 or ends. The chosen street and house live between requests
 * as T_Variables rows keyed by chat, user, flow name and variable name, so steps 2 and 3 depend on
 * earlier steps having saved them.
 */
using System.Net.Mail;
using System.Net.Mime;
using Fraccionamiento.Classes;
using Fraccionamiento.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using SkiaSharp;

namespace Fraccionamiento.Controllers;

public partial class AdministracionController : ControllerBase
{
    
    /// <summary>
    /// Each step replies with HTTP 200, including errors and the end of the flow; the outcome is
    /// carried in the body's messages and its Parameters.Status.
    /// </summary>
    [HttpPost("[action]")]
    public async Task<ActionResult> ActualizarMorosidadDomicilio([FromBody] Message Body)
    {
        // These three are filled in by whichever step runs, and at most one branch returns them.
        var Response_Api = new Return();
        var Answers = new List<Return.Message>();
        var Options = new List<Return.Entry._List._Options>();

        try
        {
            if (Body.Status == 0)
            {
                // The database orders street names as text, so numeric names come back in text
                // order and are re-sorted in memory below.
                var Calles = await db.T_Domicilios.Select(u => u.Calle).Distinct().OrderBy(u => u).ToListAsync();

                // Numeric names are sorted by value and placed ahead of the others. For example,
                // "10", "2", "Olivo" arrive in that text order and leave as "2", "10", "Olivo".
                // int.Parse cannot fail here because only strings that passed TryParse reach it.
                var CallesNumericas = Calles.Where(item => int.TryParse(item, out _)).OrderBy(item => int.Parse(item)).ToList();
                // Non-numeric names keep the text order the database gave them.
                var CallesNoNumericas = Calles.Where(item => !int.TryParse(item, out _)).ToList();

                List<string> CallesOrdenadas = CallesNumericas.Concat(CallesNoNumericas).ToList();

                foreach (var calle in CallesOrdenadas)
                {
                    // Only Value is set, and that same string returns as Body.Text in step 1.
                    Options.Add(new Return.Entry._List._Options()
                    {
                        Value = calle
                    });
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
                // Status 1 tells the client that the street choice should be sent to the step 1
                // branch.
                Response_Api.Parameters = new Return.Options()
                {
                    Status = 1
                };
                
                return Ok(Response_Api);
            }
            else if (Body.Status == 1)
            {
                // This is an upsert: the first pass for this chat, user and flow inserts the
                // "Calle" row, and later passes overwrite its Text. FirstOrDefault takes a single
                // match.
                var Calle = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Flow == "Morosidad_Actualizar_Residente" && u.Name == "Calle" && u.User == Body.Username);

                if (Calle == null)
                {
                    Calle = new T_Variables()
                    {
                        Chat = Body.Chatusername,
                        Flow = "Morosidad_Actualizar_Residente",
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
               
                // The street is saved now because step 2 reads it back from T_Variables in a later
                // request.
                await db.SaveChangesAsync();
                
                // Houses are filtered by the street just received, not by the stored row. A street
                // with no houses yields an empty option list.
                var casas = await db.T_Domicilios.Where(u => u.Calle == Body.Text).Select(u => u.Casa).Distinct().OrderBy(u => u).ToListAsync();

                // Houses are ordered the same way as streets: numeric values first, then the rest
                // in text order.
                var casasNumericas = casas.Where(item => int.TryParse(item, out _)).OrderBy(item => int.Parse(item)).ToList();
                var casasNoNumericas = casas.Where(item => !int.TryParse(item, out _)).ToList();

                List<string> casasOrdenadas = casasNumericas.Concat(casasNoNumericas).ToList();

                foreach (var casa in casasOrdenadas)
                {
                    Options.Add(new Return.Entry._List._Options()
                    {
                        Value = casa
                    });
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
                // Status 2 routes the house choice to the next branch.
                Response_Api.Parameters = new Return.Options()
                {
                    Status = 2
                }; 
            
                return Ok(Response_Api);
            }
            else if (Body.Status == 2)
            {
                // This is the same upsert as for the street, under the variable name "Casa".
                var Casa = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Flow == "Morosidad_Actualizar_Residente" && u.Name == "Casa" && u.User == Body.Username);

                if (Casa == null)
                {
                    Casa = new T_Variables()
                    {
                        Chat = Body.Chatusername,
                        Flow = "Morosidad_Actualizar_Residente",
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
                
                // The street comes from the row saved in step 1, so that step must have run
                // earlier for the same chat and user.
                var Calle = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Flow == "Morosidad_Actualizar_Residente" && u.Name == "Calle" && u.User == Body.Username);

                // The residence is matched on both the street and the house text.
                var Domicilio = await db.T_Domicilios.FirstOrDefaultAsync(U => U.Calle == Calle.Text && U.Casa == Casa.Text);

                // When no residence matches, Status stays 2 and no option list is sent, so the
                // next reply is treated as another house choice.
                if (Domicilio == null)
                {
                    Answers.Add(new Return.Message() { Text = new Return.Message._Text() { Text = "⚠️No se encontro el domicilio, selecciona el domicilio" } });
                    Response_Api.Answers = Answers;
                    Response_Api.Parameters = new Return.Options() { Status = 2 };
                    return Ok(Response_Api);
                }

                // For example, 0 shows "Al corriente" and 1 shows "Moroso"; any other value is
                // reported as not updated.
                String EstatusActual = Domicilio.Morosidad switch
                {
                    0 => "✅ Al corriente",
                    1 => "❌ Moroso",
                    _ => "⚠\uFE0FSin actualizar⚠\uFE0F"
                };

                Response_Api.Question = new Return.Entry()
                {
                    List = new Return.Entry._List()
                    {
                        Options = new List<Return.Entry._List._Options>()
                        {
                            new Return.Entry._List._Options()
                            {
                                // Each Value returns as Body.Text in step 3 and must stay exactly
                                // equal to the strings compared there, while Text is only what the
                                // user sees.
                                Value = "Moroso",
                                Text = "❌Moroso"
                            },
                            new Return.Entry._List._Options()
                            {
                                Value = "Al corriente",
                                Text = "✅Al corriente"
                            }
                        }
                    }
                };
          
                Answers.Add(new Return.Message()
                {
                    Text = new Return.Message._Text()
                    {
                        Text = "Actualmente tiene este estatus " + EstatusActual + ", Selecciona el nuevo estatus"
                    }
                });
                Response_Api.Answers = Answers;
                Response_Api.Parameters = new Return.Options()
                {
                    Status = 3
                };
                
                return Ok(Response_Api);
            }
            else if (Body.Status == 3)
            {
                // Step 3 keeps no residence in memory between requests, so it reads both saved
                // variables again and repeats the lookup.
                var Calle = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Flow == "Morosidad_Actualizar_Residente" && u.Name == "Calle" && u.User == Body.Username);
                var Casa = await db.T_Variables.FirstOrDefaultAsync(u => u.Chat == Body.Chatusername && u.Flow == "Morosidad_Actualizar_Residente" && u.Name == "Casa" && u.User == Body.Username);
                
                var Domicilio = await db.T_Domicilios.FirstOrDefaultAsync(U => U.Calle == Calle.Text && U.Casa == Casa.Text);

                // Only these two exact strings change the flag. Any other text leaves Morosidad as
                // it was, yet the save below still runs and the success message is still sent.
                if (Body.Text == "Moroso")
                {
                    Domicilio.Morosidad = 1;
                }

                if (Body.Text == "Al corriente")
                {
                    Domicilio.Morosidad = 0;
                }
                
                // The residence was loaded through the same context, so its change-tracked
                // Morosidad is what this saves.
                await db.SaveChangesAsync();
                
                Answers.Add(new Return.Message()
                {
                    Text = new Return.Message._Text()
                    {
                        Text = "✅El estatus se guardo correctamente para el domicilio seleccionado ¿Le gustaria actulizar otro domicilio?"
                    }
                });   
                
                // The "Si" and "No" choices are answered in step 4.
                Response_Api.Question = new Return.Entry()
                {
                    List = new Return.Entry._List()
                    {
                        Options = new List<Return.Entry._List._Options>()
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
                Response_Api.Parameters = new Return.Options()
                {
                    Status = 4
                };
                
                return Ok(Response_Api);
            }
            else if (Body.Status == 4)
            {
                // Only an exact "Si" restarts the flow, and any other reply ends it.
                if (Body.Text == "Si")
                {
                    // This repeats the step 0 listing. The stored Calle and Casa rows are kept and
                    // are overwritten when the user picks again.
                    var Calles = await db.T_Domicilios.Select(u => u.Calle).Distinct().OrderBy(u => u).ToListAsync();

                    var CallesNumericas = Calles.Where(item => int.TryParse(item, out _)).OrderBy(item => int.Parse(item)).ToList();
                    var CallesNoNumericas = Calles.Where(item => !int.TryParse(item, out _)).ToList();

                    List<string> CallesOrdenadas = CallesNumericas.Concat(CallesNoNumericas).ToList();
                    
                    foreach (var calle in CallesOrdenadas)
                    {
                        Options.Add(new Return.Entry._List._Options()
                        {
                            Value = calle
                        });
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
                    // Returning 1 sends the next reply to the street-saving branch, which starts a
                    // new loop over the same variables.
                    Response_Api.Parameters = new Return.Options()
                    {
                        Status = 1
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

                    // Status -1 marks the flow as finished for the client.
                    Response_Api.Parameters = new Return.Options()
                    {
                        Status = -1
                    };
                
                    Response_Api.Answers = Answers;
                
                    return Ok(Response_Api);    
                }
            }
            else
            {
                // Any Status outside 0 to 4 ends the flow with the same closing message.
                Answers.Add(new Return.Message()
                {
                    Text = new Return.Message._Text()
                    {
                        Text = "Flujo terminado"
                    }
                });   

                Response_Api.Parameters = new Return.Options()
                {
                    Status = -1
                };
                
                Response_Api.Answers = Answers;
                
                return Ok(Response_Api);    
            }
        }
        catch (Exception e) 
        {
            // The exception's message is sent to the user, and a closing message follows it, so an
            // error also ends the flow with Status -1.
            Answers.Add(new Return.Message()
            {
                Text = new Return.Message._Text()
                {
                    Text = "Ocurrio un error en el flujo " + e.Message
                }
            });
            
            Answers.Add(new Return.Message()
            {
                Text = new Return.Message._Text()
                {
                    Text = "Flujo terminado"
                }
            });
            
            Response_Api.Parameters = new Return.Options()
            {
                Status = -1
            };
            
            Response_Api.Answers = Answers;
            
            return Ok(Response_Api);    
        }
    }
}
