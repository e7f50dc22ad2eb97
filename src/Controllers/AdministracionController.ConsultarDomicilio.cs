/*
 * Runs a step-by-step chat flow in which a user picks a street and then a house, and gets back an
 * HTML summary of that home. Each POST carries Body.Status, the step the client is on. The reply
 * holds prompts, an option list and a Parameters.Status that names the next step: 0 leads to 1, 1
 * to 2, 2 to 3, and -1 ends the flow. The chosen street is kept between requests as a T_Variables
 * row keyed by chat, user, flow and name, so step 2 relies on step 1 having stored it for the same
 * chat and user.
 */
using System.Net;
using System.Net.Mail;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Extensions.Configuration;
using System.ComponentModel.DataAnnotations;
using Fraccionamiento.Classes;
using Fraccionamiento.Models;


namespace Fraccionamiento.Controllers{
    public partial class AdministracionController : ControllerBase{


        /// <summary>
        /// Every outcome, errors included, returns HTTP 200 with a Return body, so the client must
        /// read Parameters.Status to know where the flow stands.
        /// </summary>
        [HttpPost("[action]")]
        public async Task<ActionResult> ConsultarDomicilio([FromBody] Message Body){
            // These three collections are filled by whichever step branch runs. Each branch
            // returns before any other branch can add to them.
            Return Response_Api = new Return();
            List<Return.Message> Answers = new List<Return.Message>();
            List<Return.Entry._List._Options> Options = new List<Return.Entry._List._Options>();
            try{
                // Step 0 offers every distinct street in T_Domicilios as a selectable option.
                if(Body.Status == 0){
                    // Distinct and OrderBy run in the database, so at this point the names are in
                    // the database's string order.
                    var ListaCalles = await db.T_Domicilios.Select(u => u.Calle).Distinct().OrderBy(u => u).ToListAsync();
                    // Names that parse as integers are reordered by numeric value, and the
                    // remaining names keep database order after them. For example,
                    // {"10","2","Roble"} becomes "2","10","Roble", whereas plain string order
                    // would put "10" before "2".
                    var elementosNumericos = ListaCalles.Where(item => int.TryParse(item, out _)).OrderBy(item => int.Parse(item)).ToList();
                    var elementosNoNumericos = ListaCalles.Where(item => !int.TryParse(item, out _)).ToList();
                    var ListaOrdenada = elementosNumericos.Concat(elementosNoNumericos).ToList();
                    foreach(var calle in ListaOrdenada){
                        Options.Add(new Return.Entry._List._Options {
                            Value = calle
                        });
                    }
                    // The option list becomes the question the client shows to the user.
                    Response_Api.Question = new Return.Entry(){
                        List = new Return.Entry._List(){
                            Options = Options
                        }
                    };
                    Answers.Add(new Return.Message(){
                        Text = new Return.Message._Text(){
                            Text = "Porfavor seleccione la calle"
                        }
                    });
                    Response_Api.Answers = Answers;
                    // Status 1 tells the client to send the chosen street back as Body.Text on the
                    // next request.
                    Response_Api.Parameters = new Return.Options(){
                        Status = 1
                    };
                    return Ok(Response_Api);
                }
                if(Body.Status == 1){
                    // Step 1 looks for a street already stored for this chat, user and flow by an
                    // earlier pass.
                    var VariableCalle = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Calle" && u.Flow == "Caseta_Consultar_Calle" && u.User == Body.Username).FirstOrDefaultAsync();

                    // This is an upsert: the first pass adds a row and later passes overwrite its
                    // Text. If duplicates exist, only the first match found is updated.
                    if(VariableCalle == null){
                        db.T_Variables.Add(new T_Variables(){
                            Flow = "Caseta_Consultar_Calle",
                            User = Body.Username,
                            Name = "Calle",
                            Text = Body.Text,
                            Chat = Body.Chatusername
                        });
                    }else{
                        VariableCalle.Text = Body.Text;
                    }

                    // The street is saved before responding because step 2 runs in a later request
                    // and reads it back from the table.
                    await db.SaveChangesAsync();

                    // Houses are matched on the street text exactly as sent. Text that matches no
                    // street yields an empty list, and the prompt is still sent with no options.
                    var ListaCasas = await db.T_Domicilios.Where(u => u.Calle == Body.Text).Select(u => u.Casa).Distinct().OrderBy(u => u).ToListAsync();
                    // This uses the same numbers-first ordering as the street list.
                    var elementosNumericosC = ListaCasas.Where(item => int.TryParse(item, out _)).OrderBy(item => int.Parse(item)).ToList();
                    var elementosNoNumericosC = ListaCasas.Where(item => !int.TryParse(item, out _)).ToList();
                    var ListaOrdenadaC = elementosNumericosC.Concat(elementosNoNumericosC).ToList();
                    foreach(var casa in ListaOrdenadaC){
                        Options.Add(new Return.Entry._List._Options {
                            Value = casa
                        });
                    }
                    Response_Api.Question = new Return.Entry(){
                        List = new Return.Entry._List(){
                            Options = Options
                        }
                    };
                    Answers.Add(new Return.Message(){
                        Text = new Return.Message._Text(){
                            Text = "Porfavor seleccione la casa"
                        }
                    });
                    Response_Api.Answers = Answers;
                    // Status 2 tells the client to send the chosen house as Body.Text.
                    Response_Api.Parameters = new Return.Options(){
                        Status = 2
                    };
                    return Ok(Response_Api);
                }
                if(Body.Status == 2){
                    // Step 2 takes the street from the stored variable and the house from the
                    // current message.
                    var VariableCalle = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Calle" && u.Flow == "Caseta_Consultar_Calle" && u.User == Body.Username).FirstOrDefaultAsync();
                    // The first home matching both street and house is used.
                    var Domicilio = await db.T_Domicilios.Where(U => U.Calle == VariableCalle.Text && U.Casa == Body.Text).FirstOrDefaultAsync();
                    // When no home matches, a warning is sent and Status stays 2 so the user can
                    // choose again. No new option list is attached.
                    if(Domicilio == null){
                        Answers.Add(new Return.Message(){ Text = new Return.Message._Text(){ Text = "⚠️No se encontro el domicilio, selecciona el domicilio" } });
                        Response_Api.Answers = Answers;
                        Response_Api.Parameters = new Return.Options(){ Status = 2 };
                        return Ok(Response_Api);
                    }
                    // Residents and vehicles are loaded by the home's ID for the summary.
                    var Residentes = await db.T_Domicilios_Residentes.Where(u => u.Domicilio_ID == Domicilio.ID).ToListAsync();
                    var Vehiculos = await db.T_Domicilios_Vehiculos.Where(u => u.Domicilio_ID == Domicilio.ID).ToListAsync();
                    
                    // The selected home is stored as its numeric ID in Number under the name
                    // "Casa". This follows the same upsert pattern as the street.
                    var VariableCasa = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Casa" && u.Flow == "Caseta_Consultar_Calle" && u.User == Body.Username).FirstOrDefaultAsync();
                    if(VariableCasa == null){
                        db.T_Variables.Add(new T_Variables(){
                            Flow = "Caseta_Consultar_Calle",
                            User = Body.Username,
                            Name = "Casa",
                            Number = Domicilio.ID,
                            Chat = Body.Chatusername
                        });
                    }else{
                        VariableCasa.Number = Domicilio.ID;
                    }

                    await db.SaveChangesAsync();

                    string ResidentesNombres = "";

                    // Each resident becomes a line of the form Name(<a
                    // href="tel:phone">phone</a>)<br>. Every stored value is HTML-encoded before
                    // it is placed inside the markup.
                    foreach(var Residente in Residentes){
                        ResidentesNombres = ResidentesNombres+WebUtility.HtmlEncode(Residente.Nombre)+"(<a href=\"tel:"+WebUtility.HtmlEncode(Residente.Celular)+"\">"+WebUtility.HtmlEncode(Residente.Celular)+"</a>)<br>";
                    }

                    string VehiculosNombres = "";

                    foreach(var Vehiculo in Vehiculos){
                        // Vehicle types other than the two listed get no icon, so their line
                        // starts with a bare space.
                        string Icon = "";
                        if(Vehiculo.Tipo == "Motocicleta"){
                            Icon = "🛵";
                        }
                        if(Vehiculo.Tipo == "Automovil"){
                            Icon = "🚗";
                        }
                        VehiculosNombres = VehiculosNombres+Icon+" "+WebUtility.HtmlEncode(Vehiculo.Placas)+"("+WebUtility.HtmlEncode(Vehiculo.Modelo)+" "+WebUtility.HtmlEncode(Vehiculo.Color)+")<br>";
                    }

                    // Single-use permits are included only when the current local time falls
                    // inside their inclusive start and end dates and their Uso is 0.
                    var Permisos = await db.T_Permisos.Where(u => u.Fecha_Inicio <= DateTime.Now && u.Fecha_Final >= DateTime.Now && u.Uso == 0 && u.Casa_ID == Domicilio.ID).ToListAsync();

                    string PermisosNombres = "";

                    foreach(var Permiso in Permisos){
                        // Each permit needs its own query to fetch its visit type name.
                        var Tipo = await db.T_Tipos_Visitas.Where(u => u.ID == Permiso.Tipo_ID).FirstOrDefaultAsync();
                        string comentario = "";
                        // A comment in parentheses is added only when Comentarios is non-empty.
                        if(Permiso.Comentarios.Length > 0){
                            comentario = " ("+WebUtility.HtmlEncode(Permiso.Comentarios)+")";
                        }
                        PermisosNombres = PermisosNombres+WebUtility.HtmlEncode(Tipo.Nombre)+", "+WebUtility.HtmlEncode(Permiso.Nombre)+comentario+"<br>";
                    }

                    // Temporary permits are filtered by date range and home only, with no Uso
                    // condition.
                    var PermisosTemporales = await db.T_Permisos_Temporales.Where(u => u.Fecha_Inicio <= DateTime.Now && u.Fecha_Final >= DateTime.Now && u.Casa_ID == Domicilio.ID).ToListAsync();
                    string PermisosTemporalesNombres = "";

                    foreach(var Permiso in PermisosTemporales){
                        var Tipo = await db.T_Tipos_Visitas.Where(u => u.ID == Permiso.Tipo_ID).FirstOrDefaultAsync();
                        string comentario = "";
                        if(Permiso.Comentarios.Length > 0){
                            comentario = " ("+WebUtility.HtmlEncode(Permiso.Comentarios)+")";
                        }
                        PermisosTemporalesNombres = PermisosTemporalesNombres+WebUtility.HtmlEncode(Tipo.Nombre)+", "+WebUtility.HtmlEncode(Permiso.Nombre)+comentario+"<br>";
                    }

                    string Morosidad = "";
                    // A Morosidad of 0 reads as up to date, and any other value reads as
                    // delinquent.
                    if(Domicilio.Morosidad == 0){
                        Morosidad = "✅ Al corriente ✅";
                    }else{
                        Morosidad = "❌ Moroso ❌";
                    }

                    // Permit headers are added only when at least one permit exists, so empty
                    // permit sections disappear entirely. The resident and vehicle headers always
                    // appear, even when their lists are empty.
                    if(PermisosNombres.Length > 0){
                        PermisosNombres = "🎟 Permisos unicos<br>"+PermisosNombres+"<br><br>";
                    }
                    if(PermisosTemporalesNombres.Length > 0){
                        PermisosTemporalesNombres = "🎫 Permisos temporales<br>"+PermisosTemporalesNombres+"<br><br>";
                    }

                    // The message ends with a yes/no question that the Si/No options below answer.
                    string Respuesta = "🏠 Informacion del domicilio<br><br>📍 Ubicacion<br>🛣 Calle: "+WebUtility.HtmlEncode(Domicilio.Calle)+"<br>🏡 Casa: "+WebUtility.HtmlEncode(Domicilio.Casa)+"<br><br>🛌 Residentes<br>"+ResidentesNombres+"<br>🚙 Vehiculos<br>"+VehiculosNombres+"<br>"+PermisosNombres+""+PermisosTemporalesNombres+"🧰 Mantenimiento: "+Morosidad+"<br><br>Te gustaria consultar otro domicilio?";



                    Answers.Add(new Return.Message(){
                        Text = new Return.Message._Text(){
                            Text = Respuesta
                        }
                    });

                    // These fixed Si/No options drive step 3.
                    Response_Api.Question = new Return.Entry(){
                        List = new Return.Entry._List(){
                            Options = new List<Return.Entry._List._Options>(){
                                new Return.Entry._List._Options(){
                                    Value = "Si"
                                },
                                new Return.Entry._List._Options(){
                                    Value = "No"
                                }
                            }
                        }
                    };
                    // Status 3 makes the client send the yes/no answer next.
                    Response_Api.Parameters = new Return.Options(){
                        Status = 3
                    };
                    Response_Api.Answers = Answers;
                    return Ok(Response_Api);
                }
                // Step 3 decides whether to start another lookup.
                if(Body.Status == 3){
                    // Only the exact text "Si" restarts the flow. It repeats step 0's street list
                    // and returns Status 1, and any other answer ends the flow.
                    if(Body.Text == "Si"){
                        var ListaCalles = await db.T_Domicilios.Select(u => u.Calle).Distinct().OrderBy(u => u).ToListAsync();
                        var elementosNumericos = ListaCalles.Where(item => int.TryParse(item, out _)).OrderBy(item => int.Parse(item)).ToList();
                        var elementosNoNumericos = ListaCalles.Where(item => !int.TryParse(item, out _)).ToList();
                        var ListaOrdenada = elementosNumericos.Concat(elementosNoNumericos).ToList();
                        foreach(var calle in ListaOrdenada){
                            Options.Add(new Return.Entry._List._Options {
                                Value = calle
                            });
                        }
                        Response_Api.Question = new Return.Entry(){
                            List = new Return.Entry._List(){
                                Options = Options
                            }
                        };
                        Answers.Add(new Return.Message(){
                            Text = new Return.Message._Text(){
                                Text = "Porfavor seleccione la calle"
                            }
                        });
                        Response_Api.Answers = Answers;
                        Response_Api.Parameters = new Return.Options(){
                            Status = 1
                        };
                        return Ok(Response_Api);
                    }else{
                        Answers.Add(new Return.Message(){
                            Text = new Return.Message._Text(){
                                Text = "Flujo terminado"
                            }
                        });
                        // Status -1 tells the client the flow is over.
                        Response_Api.Parameters = new Return.Options(){
                            Status = -1
                        };
                        Response_Api.Answers = Answers;
                        return Ok(Response_Api);
                    }
                }
                // Any Status value other than 0 to 3 falls through to here and ends the flow.
                Answers.Add(new Return.Message(){
                    Text = new Return.Message._Text(){
                        Text = "Flujo terminado"
                    }
                });
                // An empty Entry is sent so no options from a previous step remain shown.
                Response_Api.Question = new Return.Entry();
                Response_Api.Parameters = new Return.Options(){
                    Status = -1
                };
                Response_Api.Answers = Answers;
                return Ok(Response_Api);
            }catch(Exception e){
                // The exception message itself is shown to the user. The flow then ends with
                // Status -1, still as a 200 response.
                Answers.Add(new Return.Message(){
                    Text = new Return.Message._Text(){
                        Text = "Ocurrio un error general en flows "+e.Message
                    }
                });
                Answers.Add(new Return.Message(){
                    Text = new Return.Message._Text(){
                        Text = "Flujo terminado"
                    }
                });
                Response_Api.Question = new Return.Entry();
                Response_Api.Parameters = new Return.Options(){
                    Status = -1
                };
                Response_Api.Answers = Answers;
                return Ok(Response_Api);
            }
            
        }

    }

}
