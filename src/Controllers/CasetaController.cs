using Fraccionamiento.Classes;
using Fraccionamiento.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Net;

namespace Fraccionamiento.Controllers
{
    /// <summary>
    /// Gate flows driven by a chat client. Each action is a step machine selected by Body.Status. A
    /// request performs one step and returns, in Parameters.Status, the step the client must send
    /// next; -1 ends the flow. The controller keeps nothing between requests. Earlier answers
    /// survive only as T_Variables rows keyed by Chat, User, Flow and Name.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class CasetaController : ControllerBase
    {
        private readonly DataDBContext db;

        public CasetaController(DataDBContext context)
        {
            db = context;
        }

        //Obtiene solo el ultimo segmento de un nombre para usarlo dentro de una ruta
        private static string NombreSegmento(string nombre)
        {
            // Path.GetFileName keeps only the text after the last directory separator. Example:
            // "a/b/c.jpg" gives "c.jpg". On Windows both '/' and '\' count as separators; on other
            // systems only '/'. A null input yields null, which the check below rejects.
            var segmento = Path.GetFileName(nombre);
            // "." and ".." are rejected because, used as a segment, they name the current or the
            // parent folder instead of a file or user folder.
            if (string.IsNullOrEmpty(segmento) || segmento == "." || segmento == "..")
            {
                // Callers do not catch this exception. It reaches each action's catch, which sends
                // the error text and closes the flow with status -1.
                throw new ArgumentException("Nombre de archivo invalido");
            }
            return segmento;
        }


        /// <summary>
        /// Steps: 0 streets, 1 houses, 2 vehicles of the house, 3 residents, 4 write the entry, 5
        /// Si/No to restart. Variables live under the flow key Caseta_Registrar_Residente_Vehiculo.
        /// </summary>
        [HttpPost("[action]")]
        public ActionResult Registrar_Residente_Vehiculo([FromBody] Message Body)
        {

            //En este servicio se utilizara el campo text del json para una seleccion de opciones
            //Y el testo como entrada para textos especificos 

            //Variables que se utilizaran para realizar la operacion
            Return response_Api = new Return();
            List<Return.Message> Answers = new List<Return.Message>();
            List<Return.Entry._List._Options> options = new List<Return.Entry._List._Options>();

            try
            {
                //En esta primer parte comprobaremos si el status es 0, en caso de serio mostraremos una lista de botnoes con todas las calles disponibles
                if (Body.Status == 0)
                {
                    //Obtendremos todas las calles disponibles
                    var Calles_Selection = db.T_Domicilios.Select(u => u.Calle).Distinct().OrderBy(u => u).ToList();

                    // Street names that parse as int are ordered by value and placed first. The
                    // rest keep the order the database returned. Example: "10", "2", "Norte" gives
                    // 2, 10, Norte. int.TryParse also accepts a sign and surrounding spaces, so "
                    // 7" and "-1" count as numeric. A number beyond the int range is treated as
                    // text.
                    var numbers = Calles_Selection.Where(item => int.TryParse(item, out _)).OrderBy(item => int.Parse(item)).ToList();
                    var strings = Calles_Selection.Where(item => !int.TryParse(item, out _)).ToList();
                    // The numeric group always comes before the text group, whatever the database
                    // collation would put first.
                    var Calles_Selection_Contacat = numbers.Concat(strings).ToList();

                    //Estas calles las mostraremos mediante options asi sera mas facil para un click en vez de un escribe manual
                    foreach (var calle in Calles_Selection_Contacat)
                    {
                        // Value is the raw street text because status 1 matches Body.Text exactly
                        // against T_Domicilios.Calle. Changing the text here breaks that match.
                        options.Add(new Return.Entry._List._Options { Value = calle });
                    }

                    //Agregaremos un mensaje a la lista de options que enviaremos a telegram ====
                    response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = options } };

                    //Agregaremos un mensaje a la lista de mensajes que enviaremos posteriormente
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Porfavor seleccione la calle" } });

                    //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                    response_Api.Answers = Answers;
                    // The client must send Status 1 with the chosen street in the next request.
                    response_Api.Parameters = new Return.Options { Status = 1 };

                    //Se genera la respuesta a telegram
                    return Ok(response_Api);
                }

                //En esta etapa la persona ya selecciono un campo de los que se mandaron en el status 0
                if (Body.Status == 1)
                {
                    //Guardaremos la calle en la tabla de variables
                    var Variable = db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Calle" && u.Flow == "Caseta_Registrar_Residente_Vehiculo" && u.User == Body.Username).FirstOrDefault();

                    // One row per chat, user, flow and name: the row is updated in place if it
                    // exists, so repeated runs of the flow reuse it. If duplicates exist, only the
                    // first one found is updated.
                    if (Variable == null)
                    {
                        db.T_Variables.Add(new T_Variables { Flow = "Caseta_Registrar_Residente_Vehiculo", User = Body.Username, Name = "Calle", Text = Body.Text, Chat = Body.Chatusername });
                    }
                    else
                    {
                        Variable.Text = Body.Text;
                    }

                    // Saving here is the only way status 2, which runs as a separate request, can
                    // know the chosen street.
                    db.SaveChanges();


                    //Obtendremos todos los numnmeros de casa disponibles
                    var Casa_Selection = db.T_Domicilios.Where(u => u.Calle == Body.Text).Select(u => u.Casa).Distinct().OrderBy(u => u).ToList();

                    // Same numeric-first ordering for house numbers. Example: "3", "12", "12A"
                    // gives 3, 12, 12A, because "12A" does not parse as int.
                    var numbers = Casa_Selection.Where(item => int.TryParse(item, out _)).OrderBy(item => int.Parse(item)).ToList();
                    var strings = Casa_Selection.Where(item => !int.TryParse(item, out _)).ToList();
                    var Casa_Selection_Contacat = numbers.Concat(strings).ToList();

                    //Estas casa las mostraremos mediante options asi sera mas facil para un click en vez de un escribe manual
                    foreach (var casa in Casa_Selection_Contacat)
                    {
                        options.Add(new Return.Entry._List._Options { Value = casa });
                    }

                    //Agregaremos un mensaje a la lista de options que enviaremos a telegram 
                    response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = options } };

                    //Agregaremos un mensaje a la lista de mensajes que enviaremos posteriormente
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Porfavor seleccione la casa" } });

                    //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                    response_Api.Answers = Answers;
                    response_Api.Parameters = new Return.Options { Status = 2 };

                    //Se genera la respuesta a telegram
                    return Ok(response_Api);
                }

                //En esta etapa ya se selecciono una casa por lo que ahora mostraremos todos los vehiculos de esa casa
                if (Body.Status == 2)
                {

                    //Antes de continuar guardaremos la casa del residente a la que la persona entro
                    //Obtendremos la calle anteriormente seleccionada
                    var VariableCalle = db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Calle" && u.Flow == "Caseta_Registrar_Residente_Vehiculo" && u.User == Body.Username).FirstOrDefault();

                    //Obtendremos el Id del domicilio a partir de la calle y la casa
                    var Domicilio = db.T_Domicilios.Where(U => U.Calle == VariableCalle.Text && U.Casa == Body.Text).FirstOrDefault();

                    //Guardaremos la casa del residente
                    var Variable = db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Casa" && u.Flow == "Caseta_Registrar_Residente_Vehiculo" && u.User == Body.Username).FirstOrDefault();

                    // Domicilio above is found by the saved street plus Body.Text. Both must match
                    // a house, or Domicilio.ID throws and the catch ends the flow.
                    if (Variable == null)
                    {
                        db.T_Variables.Add(new T_Variables { Flow = "Caseta_Registrar_Residente_Vehiculo", User = Body.Username, Name = "Casa", Number = Domicilio.ID, Chat = Body.Chatusername });
                    }
                    else
                    {
                        // The house is stored as its ID in Number rather than as text, so later
                        // steps load it by ID and need not repeat the street and house match.
                        Variable.Number = Domicilio.ID;
                    }

                    db.SaveChanges();





                    //Necesitamos obtener toda la informacion de los vehiculos que pertenezcan a la casa
                    var Vehiculos = db.T_Domicilios_Vehiculos.Where(u => u.Domicilio_ID == Domicilio.ID).ToList();
                    // Text sent to the client is HTML joined with <br>, so every database value
                    // goes through HtmlEncode.
                    var Vehiculos_Texto = "";

                    //Generaremos la lista de vehiculos separada por options
                    foreach (var vehiculo in Vehiculos)
                    {
                        // HtmlEncode turns characters such as &, <, > and quotes into entities.
                        // Example: "A&B" is sent as "A&amp;B". The option Value below stays raw
                        // because status 3 compares it exactly with Placas.
                        Vehiculos_Texto = Vehiculos_Texto + WebUtility.HtmlEncode(vehiculo.Placas) + " (" + WebUtility.HtmlEncode(vehiculo.Modelo) + " color " + WebUtility.HtmlEncode(vehiculo.Color) + ")" + "<br>";
                        // The plate is the choice key. Status 3 matches it only among vehicles of
                        // the saved house.
                        options.Add(new Return.Entry._List._Options { Value = vehiculo.Placas });
                    }

                    //Agregaremos un mensaje a la lista de mensajes que enviaremos posteriormente
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Porfavor selecciona la matricula del vehiculo" + "<br>" + "<br>" + Vehiculos_Texto } });

                    //Agregaremos un mensaje a la lista de options que enviaremos a telegram 
                    response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = options } };

                    //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                    response_Api.Answers = Answers;
                    // A house with no vehicles still moves to status 3, with an empty option list.
                    response_Api.Parameters = new Return.Options { Status = 3 };


                    //Se genera la respuesta a telegram
                    return Ok(response_Api);
                }

                //En esta etapa ya se selecciono el vehiculo y la calle por lo que ahora mostraremos todos los residentes de esa casa
                if (Body.Status == 3)
                {

                    //Antes de continuar guardaremos el vehiculo del residente
                    //Obtendremos el Id da la casa
                    var Variable = db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Casa" && u.Flow == "Caseta_Registrar_Residente_Vehiculo" && u.User == Body.Username).FirstOrDefault();

                    //Obtendremos el Id del domicilio a partir 
                    var Domicilio = db.T_Domicilios.Where(U => U.ID == Variable.Number).FirstOrDefault();

                    //Buscaremos la matricula que se selecciono
                    var Vehiculo = db.T_Domicilios_Vehiculos.Where(u => u.Domicilio_ID == Domicilio.ID && u.Placas == Body.Text).FirstOrDefault();

                    //Guardaremos el vehiculo seleccionado
                    var VariableAuto = db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Auto" && u.Flow == "Caseta_Registrar_Residente_Vehiculo" && u.User == Body.Username).FirstOrDefault();

                    // The vehicle above must belong to the saved house. The same plate registered
                    // at another house is not matched here.
                    if (VariableAuto == null)
                    {
                        db.T_Variables.Add(new T_Variables { Flow = "Caseta_Registrar_Residente_Vehiculo", User = Body.Username, Name = "Auto", Number = Vehiculo.ID, Chat = Body.Chatusername });
                    }
                    else
                    {
                        VariableAuto.Number = Vehiculo.ID;
                    }

                    // The vehicle ID must be saved before the resident list is sent, because
                    // status 4 reads it back by ID.
                    db.SaveChanges();

                    //Necesitamos obtener toda la informacion de los residentes que pertenezcan a la casa
                    var Residentes = db.T_Domicilios_Residentes.Where(u => u.Domicilio_ID == Domicilio.ID).ToList();
                    var Residentes_Texto = "";

                    //Generaremos la lista de residentes 
                    foreach (var residente in Residentes)
                    {
                        Residentes_Texto = Residentes_Texto + WebUtility.HtmlEncode(residente.Nombre) + " (" + WebUtility.HtmlEncode(residente.Celular) + " " + WebUtility.HtmlEncode(residente.Tipo) + ")" + "<br>";
                        // Residents are chosen by Nombre. Two residents of one house with the same
                        // name resolve to the first one found in status 4.
                        options.Add(new Return.Entry._List._Options { Value = residente.Nombre });
                    }

                    //Agregaremos un mensaje a la lista de mensajes que enviaremos posteriormente
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Porfavor selecciona el residente" + "<br>" + "<br>" + Residentes_Texto } });

                    //Agregaremos un mensaje a la lista de options que enviaremos a telegram 
                    response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = options } };

                    //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                    response_Api.Answers = Answers;
                    response_Api.Parameters = new Return.Options { Status = 4 };


                    //Se genera la respuesta a telegram
                    return Ok(response_Api);
                }

                // The entry takes the house, vehicle and resident from three earlier steps. Each
                // must still exist, or the catch ends the flow before anything is written.
                if (Body.Status == 4)
                {
                    //Obtendremos el Id da la casa
                    var Variable = db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Casa" && u.Flow == "Caseta_Registrar_Residente_Vehiculo" && u.User == Body.Username).FirstOrDefault();

                    //Obtendremos el Id del domicilio a partir 
                    var Domicilio = db.T_Domicilios.Where(U => U.ID == Variable.Number).FirstOrDefault();

                    //Obtendremos el id del auto seleccionada
                    var VariableAuto = db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Auto" && u.Flow == "Caseta_Registrar_Residente_Vehiculo" && u.User == Body.Username).FirstOrDefault();

                    //Obtenemos el vehiculo seleccionado
                    var auto = db.T_Domicilios_Vehiculos.Where(u => u.ID==VariableAuto.Number).FirstOrDefault();
                    
                    //Buscaremos el residente que se selecciono
                    var Residente = db.T_Domicilios_Residentes.Where(u => u.Domicilio_ID == Domicilio.ID && u.Nombre == Body.Text).FirstOrDefault();


                    //Procedemos a generar el registro de ingreso
                    T_Ingreso_Residentes_Vehiculo NuevoIngreso = new T_Ingreso_Residentes_Vehiculo() { Fecha = DateTime.Now, Casa = Domicilio.ID, Vehiculo = auto.ID, Residente_ID = Residente.ID };

                    //Mandamos agregar e ingreso y lo guardamos
                    db.T_Ingreso_Residentes_Vehiculo.Add(NuevoIngreso);

                    // The entry is saved before any warning is added, so a house in arrears still
                    // gets its entry recorded.
                    db.SaveChanges();

                    //Procedemos a enviar la confirmación del ingreso
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "✅El vehiculo y el ingreso fueron registrados correctamente✅" } });

                    //Si la casa esta morosa mandamos advertencia
                    if (Domicilio.Morosidad == 1)
                    {
                        // Only Morosidad exactly 1 adds this warning. The summary actions label
                        // any non-zero value as Moroso.
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "⚠️El domicilio cuenta con morosidad, el residente debera najar del vehiculo para abrir la pluma⚠️" + "<br>" } });
                    }

                    //Procedemos enviar el siguiente flujo complementario]
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Le gustaria realizar otro registro de ingreso en vehiculo?" } });

                    //Agregaremos un mensaje a la lista de options que enviaremos a telegram 
                    options.Add(new Return.Entry._List._Options { Value = "Si" });
                    options.Add(new Return.Entry._List._Options { Value = "No" });
                    response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = options } };


                    //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                    response_Api.Answers = Answers;
                    // Status 5 reads only the literal "Si". Any other text ends the flow.
                    response_Api.Parameters = new Return.Options { Status = 5 };

                    //Se genera la respuesta a telegram
                    return Ok(response_Api);
                }

                // The comparison is exact: "si" or "Si " ends the flow like "No" does.
                if (Body.Status == 5)
                {
                    if (Body.Text == "Si")
                    {
                        //Obtendremos todas las calles disponibles
                        var Calles_Selection = db.T_Domicilios.Select(u => u.Calle).Distinct().OrderBy(u => u).ToList();

                        var numbers = Calles_Selection.Where(item => int.TryParse(item, out _)).OrderBy(item => int.Parse(item)).ToList();
                        var strings = Calles_Selection.Where(item => !int.TryParse(item, out _)).ToList();
                        var Calles_Selection_Contacat = numbers.Concat(strings).ToList();

                        //Estas calles las mostraremos mediante options asi sera mas facil para un click en vez de un escribe manual
                        foreach (var calle in Calles_Selection_Contacat)
                        {
                            options.Add(new Return.Entry._List._Options { Value = calle });
                        }

                        //Agregaremos un mensaje a la lista de options que enviaremos a telegram ====
                        response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = options } };

                        //Agregaremos un mensaje a la lista de mensajes que enviaremos posteriormente
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Porfavor seleccione la calle" } });

                        //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                        response_Api.Answers = Answers;
                        // A restart sends the street list directly and jumps to status 1, skipping
                        // status 0. Values saved by the previous run stay until the new run
                        // overwrites them.
                        response_Api.Parameters = new Return.Options { Status = 1 };

                        //Se genera la respuesta a telegram
                        return Ok(response_Api);
                    }

                    else
                    {
                        //Enviamos mensaje de flujo terminado
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Flujo terminado" } });

                        //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                        response_Api.Parameters = new Return.Options { Status = -1 };
                        response_Api.Answers = Answers;

                        //Se genera la respuesta a telegram
                        return Ok(response_Api);
                    }


                }

                //En caso de llegar aqui significa que el status no coincidio con ninguno de los impuestos en el flujo por lo que se dara por terminado el flujo
                Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Flujo terminado" } });

                //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                response_Api.Parameters = new Return.Options { Status = -1 };
                // Any Status without a branch lands here, including -1 sent back after an end, so
                // the flow closes again instead of failing.
                response_Api.Answers = Answers;
                return Ok(response_Api);
            }

            catch (Exception ex)
            {
                // Errors come back as 200 OK with Status -1 and the exception message shown in the
                // chat, so the client sees a closed flow rather than an HTTP error. Rows saved by
                // SaveChanges earlier in this request stay saved.
                Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Ocurrio un error en el flujo " + ex.Message } });
                Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Flujo terminado" } });
                response_Api.Parameters = new Return.Options { Status = -1 };
                response_Api.Answers = Answers;
                return Ok(response_Api);
            }
        }


        /// <summary>
        /// Steps: 0 streets, 1 houses, 2 residents, 3 write the entry, 4 Si/No to restart.
        /// Variables live under the flow key Caseta_Registrar_Residente_Peaton, separate from the
        /// vehicle flow.
        /// </summary>
        [HttpPost("[action]")]
        public ActionResult Registrar_Residente_Peaton([FromBody] Message Body)
        {

            //En este servicio se utilizara el campo text del json para una seleccion de opciones
            //Y el testo como entrada para textos especificos 

            //Variables que se utilizaran para realizar la operacion
            Return response_Api = new Return();
            List<Return.Message> Answers = new List<Return.Message>();
            List<Return.Entry._List._Options> options = new List<Return.Entry._List._Options>();

            try
            {
                //En esta primer parte comprobaremos si el status es 0, en caso de serio mostraremos una lista de botnoes con todas las calles disponibles
                if (Body.Status == 0)
                {
                    //Obtendremos todas las calles disponibles
                    var Calles_Selection = db.T_Domicilios.Select(u => u.Calle).Distinct().OrderBy(u => u).ToList();

                    // Numeric streets come first, ordered by value; text streets follow in
                    // database order.
                    var numbers = Calles_Selection.Where(item => int.TryParse(item, out _)).OrderBy(item => int.Parse(item)).ToList();
                    var strings = Calles_Selection.Where(item => !int.TryParse(item, out _)).ToList();
                    var Calles_Selection_Contacat = numbers.Concat(strings).ToList();

                    //Estas calles las mostraremos mediante options asi sera mas facil para un click en vez de un escribe manual
                    foreach (var calle in Calles_Selection_Contacat)
                    {
                        options.Add(new Return.Entry._List._Options { Value = calle });
                    }

                    //Agregaremos un mensaje a la lista de options que enviaremos a telegram ====
                    response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = options } };

                    //Agregaremos un mensaje a la lista de mensajes que enviaremos posteriormente
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Porfavor seleccione la calle" } });

                    //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                    response_Api.Answers = Answers;
                    response_Api.Parameters = new Return.Options { Status = 1 };

                    //Se genera la respuesta a telegram
                    return Ok(response_Api);
                }

                //En esta etapa la persona ya selecciono un campo de los que se mandaron en el status 0
                if (Body.Status == 1)
                {
                    //Guardaremos la calle en la tabla de variables
                    var Variable = db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Calle" && u.Flow == "Caseta_Registrar_Residente_Peaton" && u.User == Body.Username).FirstOrDefault();

                    // Keyed by this flow's own name, so a street chosen in another flow for the
                    // same chat and user is not reused here.
                    if (Variable == null)
                    {
                        db.T_Variables.Add(new T_Variables { Flow = "Caseta_Registrar_Residente_Peaton", User = Body.Username, Name = "Calle", Text = Body.Text, Chat = Body.Chatusername });
                    }
                    else
                    {
                        Variable.Text = Body.Text;
                    }

                    // Status 2 reads this street back in a later request, so it must be saved now.
                    db.SaveChanges();


                    //Obtendremos todos los numnmeros de casa disponibles
                    var Casa_Selection = db.T_Domicilios.Where(u => u.Calle == Body.Text).Select(u => u.Casa).Distinct().OrderBy(u => u).ToList();

                    var numbers = Casa_Selection.Where(item => int.TryParse(item, out _)).OrderBy(item => int.Parse(item)).ToList();
                    var strings = Casa_Selection.Where(item => !int.TryParse(item, out _)).ToList();
                    var Casa_Selection_Contacat = numbers.Concat(strings).ToList();

                    //Estas casa las mostraremos mediante options asi sera mas facil para un click en vez de un escribe manual
                    foreach (var casa in Casa_Selection_Contacat)
                    {
                        options.Add(new Return.Entry._List._Options { Value = casa });
                    }

                    //Agregaremos un mensaje a la lista de options que enviaremos a telegram 
                    response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = options } };

                    //Agregaremos un mensaje a la lista de mensajes que enviaremos posteriormente
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Porfavor seleccione la casa" } });

                    //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                    response_Api.Answers = Answers;
                    response_Api.Parameters = new Return.Options { Status = 2 };

                    //Se genera la respuesta a telegram
                    return Ok(response_Api);
                }

                //En esta etapa ya se selecciono una casa por lo que ahora mostraremos todos los residentes de esa casa
                if (Body.Status == 2)
                {

                    //Antes de continuar guardaremos la casa del residente a la que la persona entro
                    //Obtendremos la calle anteriormente seleccionada
                    var VariableCalle = db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Calle" && u.Flow == "Caseta_Registrar_Residente_Peaton" && u.User == Body.Username).FirstOrDefault();

                    //Obtendremos el Id del domicilio a partir de la calle y la casa
                    var Domicilio = db.T_Domicilios.Where(U => U.Calle == VariableCalle.Text && U.Casa == Body.Text).FirstOrDefault();

                    //Guardaremos la casa del residente
                    var Variable = db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Casa" && u.Flow == "Caseta_Registrar_Residente_Peaton" && u.User == Body.Username).FirstOrDefault();

                    // Domicilio above needs the saved street and the chosen house to match one
                    // row. With no match, Domicilio.ID throws and the catch ends the flow.
                    if (Variable == null)
                    {
                        db.T_Variables.Add(new T_Variables { Flow = "Caseta_Registrar_Residente_Peaton", User = Body.Username, Name = "Casa", Number = Domicilio.ID, Chat = Body.Chatusername });
                    }
                    else
                    {
                        Variable.Number = Domicilio.ID;
                    }

                    db.SaveChanges();


                    //Necesitamos obtener toda la informacion de los residentes que pertenezcan a la casa
                    var Residentes = db.T_Domicilios_Residentes.Where(u => u.Domicilio_ID == Domicilio.ID).ToList();
                    var Residentes_Texto = "";

                    //Generaremos la lista de residentes 
                    foreach (var residente in Residentes)
                    {
                        Residentes_Texto = Residentes_Texto + WebUtility.HtmlEncode(residente.Nombre) + " (" + WebUtility.HtmlEncode(residente.Celular) + " " + WebUtility.HtmlEncode(residente.Tipo) + ")" + "<br>";
                        // Nombre is the choice key. Duplicate names in one house resolve to the
                        // first match in status 3.
                        options.Add(new Return.Entry._List._Options { Value = residente.Nombre });
                    }

                    //Agregaremos un mensaje a la lista de mensajes que enviaremos posteriormente
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Porfavor selecciona el residente" + "<br>" + "<br>" + Residentes_Texto } });

                    //Agregaremos un mensaje a la lista de options que enviaremos a telegram 
                    response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = options } };

                    //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                    response_Api.Answers = Answers;
                    // The client must send the chosen resident name with Status 3.
                    response_Api.Parameters = new Return.Options { Status = 3 };


                    //Se genera la respuesta a telegram
                    return Ok(response_Api);
                }

                // The house comes from the ID saved in status 2, and the resident must belong to
                // that house.
                if (Body.Status == 3)
                {
                    //Obtendremos el Id da la casa
                    var Variable = db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Casa" && u.Flow == "Caseta_Registrar_Residente_Peaton" && u.User == Body.Username).FirstOrDefault();

                    //Obtendremos el Id del domicilio a partir 
                    var Domicilio = db.T_Domicilios.Where(U => U.ID == Variable.Number).FirstOrDefault();

                    
                    //Buscaremos el residente que se selecciono
                    var Residente = db.T_Domicilios_Residentes.Where(u => u.Domicilio_ID == Domicilio.ID && u.Nombre == Body.Text).FirstOrDefault();


                    //Procedemos a generar el registro de ingreso
                    T_Ingreso_Residentes_Peaton NuevoIngreso = new T_Ingreso_Residentes_Peaton() { Casa = Domicilio.ID, Fecha = DateTime.Now, Residente = Residente.ID };

                    //Mandamos agregar e ingreso y lo guardamos
                    db.T_Ingreso_Residentes_Peaton.Add(NuevoIngreso);

                    // The entry is written in one save. Nothing else in this step changes the
                    // database.
                    db.SaveChanges();

                    //Procedemos a enviar la confirmación del ingreso
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "✅El ingreso fue registrado correctamente✅" } });


                    //Procedemos enviar el siguiente flujo complementario]
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Le gustaria realizar otro registro de ingreso en vehiculo?" } });

                    //Agregaremos un mensaje a la lista de options que enviaremos a telegram 
                    options.Add(new Return.Entry._List._Options { Value = "Si" });
                    options.Add(new Return.Entry._List._Options { Value = "No" });
                    response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = options } };


                    //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                    response_Api.Answers = Answers;
                    // Status 4 expects Si to restart at the street list, or anything else to end
                    // the flow.
                    response_Api.Parameters = new Return.Options { Status = 4 };

                    //Se genera la respuesta a telegram
                    return Ok(response_Api);
                }

                if (Body.Status == 4)
                {
                    // Only the exact text "Si" restarts.
                    if (Body.Text == "Si")
                    {
                        //Obtendremos todas las calles disponibles
                        var Calles_Selection = db.T_Domicilios.Select(u => u.Calle).Distinct().OrderBy(u => u).ToList();

                        var numbers = Calles_Selection.Where(item => int.TryParse(item, out _)).OrderBy(item => int.Parse(item)).ToList();
                        var strings = Calles_Selection.Where(item => !int.TryParse(item, out _)).ToList();
                        var Calles_Selection_Contacat = numbers.Concat(strings).ToList();

                        //Estas calles las mostraremos mediante options asi sera mas facil para un click en vez de un escribe manual
                        foreach (var calle in Calles_Selection_Contacat)
                        {
                            options.Add(new Return.Entry._List._Options { Value = calle });
                        }

                        //Agregaremos un mensaje a la lista de options que enviaremos a telegram ====
                        response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = options } };

                        //Agregaremos un mensaje a la lista de mensajes que enviaremos posteriormente
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Porfavor seleccione la calle" } });

                        //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                        response_Api.Answers = Answers;
                        response_Api.Parameters = new Return.Options { Status = 1 };

                        //Se genera la respuesta a telegram
                        return Ok(response_Api);
                    }

                    else
                    {
                        //Enviamos mensaje de flujo terminado
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Flujo terminado" } });

                        //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                        response_Api.Parameters = new Return.Options { Status = -1 };
                        response_Api.Answers = Answers;

                        //Se genera la respuesta a telegram
                        return Ok(response_Api);
                    }


                }

                //En caso de llegar aqui significa que el status no coincidio con ninguno de los impuestos en el flujo por lo que se dara por terminado el flujo
                Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Flujo terminado" } });

                //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                response_Api.Parameters = new Return.Options { Status = -1 };
                response_Api.Answers = Answers;
                return Ok(response_Api);
            }

            catch (Exception ex)
            {
                // Same error handling as the other actions: 200 OK, error text, Status -1.
                Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Ocurrio un error general en flows " + ex.Message } });
                Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Flujo terminado" } });
                response_Api.Parameters = new Return.Options { Status = -1 };
                response_Api.Answers = Answers;
                return Ok(response_Api);
            }
        }


        /// <summary>
        /// Steps: 0 streets, 1 houses, 2 house summary, 3 Si/No for another house. This is the only
        /// async action. Variables live under Caseta_Consultar_Calle.
        /// </summary>
        [HttpPost("[action]")]
        public async Task<ActionResult> Consultar_Calle([FromBody] Message Body)
        {

            //En este servicio se utilizara el campo text del json para una seleccion de opciones
            //Y el testo como entrada para textos especificos 

            //Variables que se utilizaran para realizar la operacion
            Return Response_Api = new Return();
            List<Return.Message> Answers = new List<Return.Message>();
            List<Return.Entry._List._Options> Options = new List<Return.Entry._List._Options>();

            try
            {
                //En esta primer parte comprobaremos si el status es 0, en caso de serio mostraremos una lista de botnoes con todas las calles disponibles
                if (Body.Status == 0)
                {
                    //Obtendremos todas las calles disponibles
                    var Calles_Selection = await db.T_Domicilios.Select(u => u.Calle).Distinct().OrderBy(u => u).ToListAsync();
                    // Same numeric-first ordering as the other street lists.
                    var numbers = Calles_Selection.Where(item => int.TryParse(item, out _)).OrderBy(item => int.Parse(item)).ToList();
                    var strings = Calles_Selection.Where(item => !int.TryParse(item, out _)).ToList();
                    var Calles_Selection_Contacat = numbers.Concat(strings).ToList();

                    //Estas calles las mostraremos mediante options asi sera mas facil para un click en vez de un escribe manual
                    foreach (var calle in Calles_Selection_Contacat)
                    {
                        Options.Add(new Return.Entry._List._Options { Value = calle });
                    }

                    //Agregaremos un mensaje a la lista de options que enviaremos a telegram ====
                    Response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = Options } };

                    //Agregaremos un mensaje a la lista de mensajes que enviaremos posteriormente
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Porfavor seleccione la calle" } });

                    //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                    Response_Api.Answers = Answers;
                    Response_Api.Parameters = new Return.Options { Status = 1 };

                    //Se genera la respuesta a telegram
                    return Ok(Response_Api);
                }

                //En esta etapa la persona ya selecciono un campo de los que se mandaron en el status 0
                if (Body.Status == 1)
                {
                    //Guardaremos la calle en la tabla de variables
                    var VariableCalle = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Calle" && u.Flow == "Caseta_Consultar_Calle" && u.User == Body.Username).FirstOrDefaultAsync();

                    // Keyed by Caseta_Consultar_Calle so this lookup never disturbs the
                    // registration flows' rows.
                    if (VariableCalle == null)
                    {
                        db.T_Variables.Add(new T_Variables { Flow = "Caseta_Consultar_Calle", User = Body.Username, Name = "Calle", Text = Body.Text, Chat = Body.Chatusername });
                    }
                    else
                    {
                        VariableCalle.Text = Body.Text;
                    }

                    // Status 2 reads the street back from this row.
                    await db.SaveChangesAsync();


                    //Obtendremos todos los numnmeros de casa disponibles
                    var Casa_Selection = await db.T_Domicilios.Where(u => u.Calle == Body.Text).Select(u => u.Casa).Distinct().OrderBy(u => u).ToListAsync();
                    var numbers = Casa_Selection.Where(item => int.TryParse(item, out _)).OrderBy(item => int.Parse(item)).ToList();
                    var strings = Casa_Selection.Where(item => !int.TryParse(item, out _)).ToList();
                    var Casa_Selection_Contacat = numbers.Concat(strings).ToList();

                    //Estas casa las mostraremos mediante options asi sera mas facil para un click en vez de un escribe manual
                    foreach (var casa in Casa_Selection_Contacat)
                    {
                        Options.Add(new Return.Entry._List._Options { Value = casa });
                    }

                    //Agregaremos un mensaje a la lista de options que enviaremos a telegram 
                    Response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = Options } };

                    //Agregaremos un mensaje a la lista de mensajes que enviaremos posteriormente
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Porfavor seleccione la casa" } });

                    //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                    Response_Api.Answers = Answers;
                    Response_Api.Parameters = new Return.Options { Status = 2 };

                    //Se genera la respuesta a telegram
                    return Ok(Response_Api);
                }

                // En esta etapa ya se selecciono una casa por lo que ahora mostraremos informacion
                if (Body.Status == 2)
                {

                    //Antes de continuar guardaremos la casa del residente a la que la persona entro
                    //Obtendremos la calle anteriormente seleccionada
                    var VariableCalle = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Calle" && u.Flow == "Caseta_Consultar_Calle" && u.User == Body.Username).FirstOrDefaultAsync();

                    //Obtendremos el Id del domicilio a partir de la calle y la casa
                    var Domicilio = await db.T_Domicilios.Where(U => U.Calle == VariableCalle.Text && U.Casa == Body.Text).FirstOrDefaultAsync();

                    // Domicilio above must exist for the saved street and the chosen house,
                    // otherwise these queries fail and the catch ends the flow.
                    var Residentes = await db.T_Domicilios_Residentes.Where(u => u.Domicilio_ID == Domicilio.ID).ToListAsync();
                    var Vehiculos = await db.T_Domicilios_Vehiculos.Where(u => u.Domicilio_ID == Domicilio.ID).ToListAsync();


                    //Guardaremos la casa del residente
                    var Variable = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Casa" && u.Flow == "Caseta_Consultar_Calle" && u.User == Body.Username).FirstOrDefaultAsync();

                    if (Variable == null)
                    {
                        db.T_Variables.Add(new T_Variables { Flow = "Caseta_Consultar_Calle", User = Body.Username, Name = "Casa", Number = Domicilio.ID, Chat = Body.Chatusername });
                    }
                    else
                    {
                        Variable.Number = Domicilio.ID;
                    }

                    // The saved house is not read by any later step of this action. Status 3
                    // either restarts at the street list or ends.
                    await db.SaveChangesAsync();

                    //Obtendremos todos los residentes
                    string ResidentesNombres = "";

                    foreach (var residente in Residentes)
                    {
                        // The number is both the tel: link target and the visible text. HtmlEncode
                        // also encodes quotes, so a quote in Celular cannot close the href
                        // attribute.
                        ResidentesNombres = ResidentesNombres + WebUtility.HtmlEncode(residente.Nombre) + "(<a href=\"tel:" + WebUtility.HtmlEncode(residente.Celular) + "\">" + WebUtility.HtmlEncode(residente.Celular) + "</a>)" + "<br>";
                    }


                    //Obtendremos todos los vehiculos
                    string VehiculosNombres = "";

                    foreach (var vehiculo in Vehiculos)
                    {
                        var icon = "";

                        // Only these two exact Tipo strings get an icon. Any other value leaves
                        // icon empty, and the line starts with a space.
                        if (vehiculo.Tipo == "Motocicleta") { icon = "🛵"; }
                        if (vehiculo.Tipo == "Automovil") { icon = "🚗"; }

                        VehiculosNombres = VehiculosNombres + icon + " " + WebUtility.HtmlEncode(vehiculo.Placas) + "(" + WebUtility.HtmlEncode(vehiculo.Modelo) + " " + WebUtility.HtmlEncode(vehiculo.Color) + ")" + "<br>";
                    }

                    //Obtendremos todos los permisos
                    var Permisos = await db.T_Permisos.Where(u => u.Fecha_Inicio <= DateTime.Now && u.Fecha_Final >= DateTime.Now && u.Uso == 0 && u.Casa_ID == Domicilio.ID).ToListAsync();

                    string PermisosNombres = "";

                    // Only permits with Uso 0 whose window contains the current moment, both ends
                    // inclusive, are listed.
                    foreach (var Permiso in Permisos)
                    {
                        // One lookup per permit for its type name. Tipo_ID must match a
                        // T_Tipos_Visitas row for Tipo.Nombre to be read.
                        var Tipo = await db.T_Tipos_Visitas.Where(u => u.ID == Permiso.Tipo_ID).FirstOrDefaultAsync();
                        var Comentario = "";

                        // The parenthesis appears only when Comentarios has text; an empty string
                        // adds nothing.
                        if (Permiso.Comentarios.Length > 0)
                        {
                            Comentario = " (" + WebUtility.HtmlEncode(Permiso.Comentarios) + ")";
                        }

                        PermisosNombres = PermisosNombres + WebUtility.HtmlEncode(Tipo.Nombre) + ", " + WebUtility.HtmlEncode(Permiso.Nombre) + Comentario + "<br>";
                    }

                    //Obtendremos todos los permisos temporales
                    var PermisosCasasTemporales = await db.T_Permisos_Temporales.Where(u => u.Fecha_Inicio <= DateTime.Now && u.Fecha_Final >= DateTime.Now && u.Casa_ID == Domicilio.ID).ToListAsync();

                    string PermisosTemporalesNombres = "";

                    // Temporary permits have no Uso filter. They are listed for as long as their
                    // dates contain the current moment.
                    foreach (var Permiso in PermisosCasasTemporales)
                    {
                        var Tipo = await db.T_Tipos_Visitas.Where(u => u.ID == Permiso.Tipo_ID).FirstOrDefaultAsync();
                        var Comentario = "";

                        if (Permiso.Comentarios.Length > 0)
                        {
                            Comentario = " (" + WebUtility.HtmlEncode(Permiso.Comentarios) + ")";
                        }

                        PermisosTemporalesNombres = PermisosTemporalesNombres + WebUtility.HtmlEncode(Tipo.Nombre) + ", " + WebUtility.HtmlEncode(Permiso.Nombre) + Comentario + "<br>";
                    }

                    //Obtenemos la morosidad
                    var Morosidad = "";

                    // Any value other than 0 shows Moroso here, while the entry flows warn only
                    // when Morosidad is exactly 1.
                    if (Domicilio.Morosidad == 0)
                    {
                        Morosidad = "✅ Al corriente ✅";
                    }
                    else
                    {
                        Morosidad = "❌ Moroso ❌";
                    }






                    var Mensaje_Permisos = "";
                    var Mensaje_PermisosTemporales = "";

                    // Each permit section appears only when it has entries. With no permits,
                    // neither a header nor a blank gap is added.
                    if (PermisosNombres.Length > 0) { Mensaje_Permisos = "🎟 Permisos unicos" + "<br>" + PermisosNombres + "<br><br>"; }
                    if (PermisosTemporalesNombres.Length > 0) { Mensaje_PermisosTemporales = "🎫 Permisos temporales" + "<br>" + PermisosTemporalesNombres + "<br><br>"; }

                    // All data values in this text are already encoded above. Only fixed labels
                    // and <br> tags are raw.
                    var Mensaje_Informacion = "🏠 Informacion del domicilio" + "<br>" + "<br>" + "📍 Ubicacion" + "<br>" + "🛣 Calle: " + WebUtility.HtmlEncode(Domicilio.Calle) + "<br>" + "🏡 Casa: " + WebUtility.HtmlEncode(Domicilio.Casa) + "<br>" + "<br>" + "🛌 Residentes" + "<br>" + ResidentesNombres + "<br>" + "🚙 Vehiculos" + "<br>" + VehiculosNombres + "<br>" + Mensaje_Permisos + Mensaje_PermisosTemporales + "🧰 Mantenimiento: " + Morosidad + "<br>" + "<br>" + "Te gustaria consultar otro domicilio?";

                    //Agregaremos un mensaje a la lista de options que enviaremos a telegram 
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = Mensaje_Informacion } });

                    //Agregaremos un mensaje a la lista de options que enviaremos a telegram 
                    Response_Api.Question = new Return.Entry
                    {
                        List = new Return.Entry._List
                        {
                            Options = new List<Return.Entry._List._Options>
                            {
                                new Return.Entry._List._Options { Value = "Si" },
                                new Return.Entry._List._Options { Value = "No" }
                            }
                        }
                    };



                    //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                    Response_Api.Parameters = new Return.Options { Status = 3 };
                    Response_Api.Answers = Answers;


                    //Se genera la respuesta a telegram
                    return Ok(Response_Api);
                }

                // Status 3 reads the literal "Si" to restart at the street list.
                if (Body.Status == 3)
                {
                    if (Body.Text == "Si")
                    {
                        //Obtendremos todas las calles disponibles
                        var Calles_Selection = await db.T_Domicilios.Select(u => u.Calle).Distinct().OrderBy(u => u).ToListAsync();

                        var numbers = Calles_Selection.Where(item => int.TryParse(item, out _)).OrderBy(item => int.Parse(item)).ToList();
                        var strings = Calles_Selection.Where(item => !int.TryParse(item, out _)).ToList();
                        var Calles_Selection_Contacat = numbers.Concat(strings).ToList();

                        //Estas calles las mostraremos mediante options asi sera mas facil para un click en vez de un escribe manual
                        foreach (var calle in Calles_Selection_Contacat)
                        {
                            Options.Add(new Return.Entry._List._Options { Value = calle });
                        }

                        //Agregaremos un mensaje a la lista de options que enviaremos a telegram ====
                        Response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = Options } };

                        //Agregaremos un mensaje a la lista de mensajes que enviaremos posteriormente
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Porfavor seleccione la calle" } });

                        //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                        Response_Api.Answers = Answers;
                        // The restart skips status 0 and goes straight to 1 with a fresh street
                        // list.
                        Response_Api.Parameters = new Return.Options { Status = 1 };

                        //Se genera la respuesta a telegram
                        return Ok(Response_Api);
                    }

                    else
                    {
                        //Enviamos mensaje de flujo terminado
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Flujo terminado" } });

                        //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                        Response_Api.Parameters = new Return.Options { Status = -1 };
                        Response_Api.Answers = Answers;

                        //Se genera la respuesta a telegram
                        return Ok(Response_Api);
                    }


                }

                //En caso de llegar aqui significa que el status no coincidio con ninguno de los impuestos en el flujo por lo que se dara por terminado el flujo
                Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Flujo terminado" } });
                // This action sends an empty Entry as Question when closing, while the other
                // actions leave Question unset.
                Response_Api.Question = new Return.Entry();

                //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                Response_Api.Parameters = new Return.Options { Status = -1 };
                Response_Api.Answers = Answers;
                return Ok(Response_Api);
            }

            catch (Exception ex)
            {
                Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Ocurrio un error general en flows " + ex.Message } });
                Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Flujo terminado" } });
                Response_Api.Question = new Return.Entry();
                Response_Api.Parameters = new Return.Options { Status = -1 };
                Response_Api.Answers = Answers;
                return Ok(Response_Api);
            }
        }

        /// <summary>
        /// Steps: 0 ask for the plate, 1 look it up and show the house summary, 2 Si/No for another
        /// plate. Nothing is written to T_Variables.
        /// </summary>
        [HttpPost("[action]")]
        public ActionResult Consultar_Placa([FromBody] Message Body)
        {

            //En este servicio se utilizara el campo text del json para una seleccion de opciones
            //Y el testo como entrada para textos especificos 

            //Variables que se utilizaran para realizar la operacion
            Return response_Api = new Return();
            List<Return.Message> Answers = new List<Return.Message>();
            List<Return.Entry._List._Options> options = new List<Return.Entry._List._Options>();

            try
            {
                //En esta primer parte comprobaremos si el status es 0, en caso de serio pediremos el numero de placa
                if (Body.Status == 0)
                {
                    //Agregaremos un mensaje a la lista de options que enviaremos a telegram ====
                    response_Api.Question = new Return.Entry { Input = new Return.Entry._Input { Text = new Return.Entry._Input._Text { Placeholder = "ejemplo XYZ-1234" } } };

                    //Agregaremos un mensaje a la lista de mensajes que enviaremos posteriormente
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Porfavor ingrese el numero de placa" } });

                    //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                    response_Api.Answers = Answers;
                    response_Api.Parameters = new Return.Options { Status = 1 };

                    //Se genera la respuesta a telegram
                    return Ok(response_Api);
                }

                if (Body.Status == 1)
                {
                    // Obtenemos los datos del vehiculo
                    var Vehiculo = db.T_Domicilios_Vehiculos.Where(u => u.Placas.ToUpper() == Body.Text.ToUpper()).FirstOrDefault();
                    // The lookup above compares both sides in upper case, so "xyz-1234" matches
                    // "XYZ-1234". Hyphens and spaces must still match exactly. If several houses
                    // list the same plate, only the first row found is used.
                    if (Vehiculo == null)
                    {
                        // Agregaremos un mensaje a la lista de mensajes que enviaremos posteriormente
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "No se encontro el registro del vehiculo, le gustaria buscar otra placa?" } });

                        // Antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                        response_Api.Question = new Return.Entry
                        {
                            List = new Return.Entry._List
                            {
                                Options = new List<Return.Entry._List._Options>
                                {
                                    new Return.Entry._List._Options { Value = "Si" },
                                    new Return.Entry._List._Options { Value = "No" }
                                }
                            }
                        };
                        // Status 2 serves both the not-found prompts and the summary, and its
                        // handler only reads "Si". Every path into 2 must offer Si and No.
                        response_Api.Parameters = new Return.Options { Status = 2 };
                        response_Api.Answers = Answers;

                        //Se genera la respuesta a telegram
                        return Ok(response_Api);
                    }


                    // Obtenemos los datos de la casa
                    var Casa = db.T_Domicilios.Where(u => u.ID == Vehiculo.Domicilio_ID).FirstOrDefault();
                    // Covers a vehicle whose Domicilio_ID points to no house.
                    if (Casa == null)
                    {
                        // Agregaremos un mensaje a la lista de mensajes que enviaremos posteriormente
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "No se encontro ninguna casa asociada a ese vehiculo, le gustaria buscar otra placa?" } });

                        // Antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                        response_Api.Question = new Return.Entry
                        {
                            List = new Return.Entry._List
                            {
                                Options = new List<Return.Entry._List._Options>
                                {
                                    new Return.Entry._List._Options { Value = "Si" },
                                    new Return.Entry._List._Options { Value = "No" }
                                }
                            }
                        };
                        response_Api.Parameters = new Return.Options { Status = 2 };
                        response_Api.Answers = Answers;

                        //Se genera la respuesta a telegram
                        return Ok(response_Api);
                    }




                    //Necesitamos obtener toda la informacion de los residentes y vehiculos que pertenezcan a la casa
                    var Residentes = db.T_Domicilios_Residentes.Where(u => u.Domicilio_ID == Casa.ID).ToList();
                    // These are all vehicles of the house, not only the one searched for.
                    var Vehiculos = db.T_Domicilios_Vehiculos.Where(u => u.Domicilio_ID == Casa.ID).ToList();
                    var Residentes_Texto = "";
                    var Vehiculos_Texto = "";
                    var PermisosNombres = "";
                    var PermisosTemporalesNombres = "";

                    //Generaremos la lista de residentes 
                    foreach (var residente in Residentes)
                    {
                        Residentes_Texto = Residentes_Texto + WebUtility.HtmlEncode(residente.Nombre) + "(<a href=\"tel:" + WebUtility.HtmlEncode(residente.Celular) + "\">" + WebUtility.HtmlEncode(residente.Celular) + "</a>)" + "<br>";
                    }

                    //Generaremos la lista de vehiculos
                    foreach (var vehiculo in Vehiculos)
                    {
                        var icon = "";

                        if (vehiculo.Tipo == "Motocicleta") { icon = "🛵"; }
                        if (vehiculo.Tipo == "Automovil") { icon = "🚗"; }

                        Vehiculos_Texto = Vehiculos_Texto + icon + " " + WebUtility.HtmlEncode(vehiculo.Placas) + "(" + WebUtility.HtmlEncode(vehiculo.Modelo) + " " + WebUtility.HtmlEncode(vehiculo.Color) + ")" + "<br>";
                    }

                    //Generaremos la lista de permisos
                    var Permisos = db.T_Permisos.Where(u => u.Fecha_Inicio <= DateTime.Now && u.Fecha_Final >= DateTime.Now && u.Uso == 0 && u.Casa_ID == Casa.ID).ToList();
                    foreach (var Permiso in Permisos)
                    {
                        var Tipo = db.T_Tipos_Visitas.Where(u => u.ID == Permiso.Tipo_ID).FirstOrDefault();
                        var Comentario = "";
                        // An empty Comentarios adds nothing; the parenthesis appears only when
                        // there is text.
                        if (Permiso.Comentarios.Length > 0) { Comentario = " (" + WebUtility.HtmlEncode(Permiso.Comentarios) + ")"; }
                        PermisosNombres = PermisosNombres + WebUtility.HtmlEncode(Tipo.Nombre) + ", " + WebUtility.HtmlEncode(Permiso.Nombre) + Comentario + "<br>";
                    }

                    //Generaremos la lista de permisos temporales
                    var PermisosTemporales = db.T_Permisos_Temporales.Where(u => u.Fecha_Inicio <= DateTime.Now && u.Fecha_Final >= DateTime.Now && u.Casa_ID == Casa.ID).ToList();
                    // Temporary permits are filtered by date and house only, with no Uso check.
                    foreach (var Permiso in PermisosTemporales)
                    {
                        var Tipo = db.T_Tipos_Visitas.Where(u => u.ID == Permiso.Tipo_ID).FirstOrDefault();
                        var Comentario = "";
                        if (Permiso.Comentarios.Length > 0) { Comentario = " (" + WebUtility.HtmlEncode(Permiso.Comentarios) + ")"; }
                        PermisosTemporalesNombres = PermisosTemporalesNombres + WebUtility.HtmlEncode(Tipo.Nombre) + ", " + WebUtility.HtmlEncode(Permiso.Nombre) + Comentario + "<br>";
                    }


                    //Obtenemos la morosidad
                    var Morosidad = "";

                    // Any non-zero value shows Moroso.
                    if (Casa.Morosidad == 0)
                    {
                        Morosidad = "✅ Al corriente ✅";
                    }
                    else
                    {
                        Morosidad = "❌ Moroso ❌";
                    }


                    //Agregar los permisos unicos
                    if (PermisosNombres.Length > 0) { PermisosNombres = "🎟 Permisos unicos" + "<br>" + PermisosNombres + "<br><br>"; }
                    if (PermisosTemporalesNombres.Length > 0) { PermisosTemporalesNombres = "🎫 Permisos temporales" + "<br>" + PermisosTemporalesNombres + "<br><br>"; }


                    var Mensaje_Informacion = "🏠 Informacion del domicilio" + "<br>" + "<br>" + "📍 Ubicacion" + "<br>" + "🛣 Calle: " + WebUtility.HtmlEncode(Casa.Calle) + "<br>" + "🏡 Casa: " + WebUtility.HtmlEncode(Casa.Casa) + "<br>" + "<br>" + "🛌 Residentes" + "<br>" + Residentes_Texto + "<br>" + "🚙 Vehiculos" + "<br>" + Vehiculos_Texto + "<br>" + PermisosNombres + PermisosTemporalesNombres + "🧰 Mantenimiento: " + Morosidad + "<br>" + "<br>" + "Te gustaria consultar otro domicilio?";

                    //Agregaremos un mensaje a la lista de options que enviaremos a telegram 
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = Mensaje_Informacion } });

                    //Agregaremos un mensaje a la lista de options que enviaremos a telegram 
                    response_Api.Question = new Return.Entry
                    {
                        List = new Return.Entry._List
                        {
                            Options = new List<Return.Entry._List._Options>
                            {
                                new Return.Entry._List._Options { Value = "Si" },
                                new Return.Entry._List._Options { Value = "No" }
                            }
                        }
                    };



                    //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                    response_Api.Parameters = new Return.Options { Status = 2 };
                    response_Api.Answers = Answers;


                    //Se genera la respuesta a telegram
                    return Ok(response_Api);
                }

                // Si asks for a new plate with Status 1. Any other text ends the flow.
                if (Body.Status == 2)
                {
                    if (Body.Text == "Si")
                    {
                        //Agregaremos un mensaje a la lista de options que enviaremos a telegram ====
                        response_Api.Question = new Return.Entry { Input = new Return.Entry._Input { Text = new Return.Entry._Input._Text { Placeholder = "ejemplo XYZ-1234" } } };

                        //Agregaremos un mensaje a la lista de mensajes que enviaremos posteriormente
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Porfavor ingrese el numero de placa" } });

                        //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                        response_Api.Answers = Answers;
                        // Returning to 1 skips the step 0 prompt text but shows the same input.
                        response_Api.Parameters = new Return.Options { Status = 1 };

                        //Se genera la respuesta a telegram
                        return Ok(response_Api);
                    }

                    else
                    {
                        //Enviamos mensaje de flujo terminado
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Flujo terminado" } });

                        //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                        response_Api.Parameters = new Return.Options { Status = -1 };
                        response_Api.Answers = Answers;

                        //Se genera la respuesta a telegram
                        return Ok(response_Api);
                    }


                }

                //En caso de llegar aqui significa que el status no coincidio con ninguno de los impuestos en el flujo por lo que se dara por terminado el flujo
                Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Flujo terminado" } });

                //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                response_Api.Parameters = new Return.Options { Status = -1 };
                response_Api.Answers = Answers;
                return Ok(response_Api);
            }

            catch (Exception ex)
            {
                Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Ocurrio un error general en flows " + ex.Message } });
                Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Flujo terminado" } });
                response_Api.Parameters = new Return.Options { Status = -1 };
                response_Api.Answers = Answers;
                return Ok(response_Api);
            }
        }


        /// <summary>
        /// Steps: 0 streets, 1 houses, 2 house summary and visit types, 3 schedule and permit
        /// checks then ask the name, 4 ask for the photo, 5 store the photo, 6 model, 7 plates, 8
        /// color, 9 vehicle type and final write, 10 Si/No to restart. All variables use the
        /// Caseta_Registrar_Visita_Vehiculo key, which Consultar_Codigo_Visita also writes.
        /// </summary>
        [HttpPost("[action]")]
        public ActionResult Registrar_Visita_Vehiculo([FromBody] Message Body)
        {

            //En este servicio se utilizara el campo text del json para una seleccion de opciones
            //Y el testo como entrada para textos especificos 

            //Variables que se utilizaran para realizar la operacion
            Return response_Api = new Return();
            List<Return.Message> Answers = new List<Return.Message>();
            List<Return.Entry._List._Options> options = new List<Return.Entry._List._Options>();

            try
            {
                //En esta primer parte comprobaremos si el status es 0, en caso de serio mostraremos una lista de botnoes con todas las calles disponibles
                if (Body.Status == 0)
                {
                    //Obtendremos todas las calles disponibles
                    var Calles_Selection = db.T_Domicilios.Select(u => u.Calle).Distinct().OrderBy(u => u).ToList();

                    // Numeric streets first by value, the rest in database order.
                    var numbers = Calles_Selection.Where(item => int.TryParse(item, out _)).OrderBy(item => int.Parse(item)).ToList();
                    var strings = Calles_Selection.Where(item => !int.TryParse(item, out _)).ToList();
                    var Calles_Selection_Contacat = numbers.Concat(strings).ToList();

                    //Estas calles las mostraremos mediante options asi sera mas facil para un click en vez de un escribe manual
                    foreach (var calle in Calles_Selection_Contacat)
                    {
                        options.Add(new Return.Entry._List._Options { Value = calle });
                    }

                    //Agregaremos un mensaje a la lista de options que enviaremos a telegram ====
                    response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = options } };

                    //Agregaremos un mensaje a la lista de mensajes que enviaremos posteriormente
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Porfavor seleccione la calle" } });

                    //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                    response_Api.Answers = Answers;
                    response_Api.Parameters = new Return.Options { Status = 1 };

                    //Se genera la respuesta a telegram
                    return Ok(response_Api);
                }

                //En esta etapa la persona ya selecciono un campo de los que se mandaron en el status 0
                if (Body.Status == 1)
                {
                    //Guardaremos la calle en la tabla de variables
                    var Variable = db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Calle" && u.Flow == "Caseta_Registrar_Visita_Vehiculo" && u.User == Body.Username).FirstOrDefault();

                    // Because Consultar_Codigo_Visita uses the same key, this row may already hold
                    // data from that flow. It is overwritten here.
                    if (Variable == null)
                    {
                        db.T_Variables.Add(new T_Variables { Flow = "Caseta_Registrar_Visita_Vehiculo", User = Body.Username, Name = "Calle", Text = Body.Text, Chat = Body.Chatusername });
                    }
                    else
                    {
                        Variable.Text = Body.Text;
                    }

                    // Status 2 depends on this saved street.
                    db.SaveChanges();


                    //Obtendremos todos los numnmeros de casa disponibles
                    var Casa_Selection = db.T_Domicilios.Where(u => u.Calle == Body.Text).Select(u => u.Casa).Distinct().OrderBy(u => u).ToList();

                    var numbers = Casa_Selection.Where(item => int.TryParse(item, out _)).OrderBy(item => int.Parse(item)).ToList();
                    var strings = Casa_Selection.Where(item => !int.TryParse(item, out _)).ToList();
                    var Casa_Selection_Contacat = numbers.Concat(strings).ToList();

                    //Estas casa las mostraremos mediante options asi sera mas facil para un click en vez de un escribe manual
                    foreach (var casa in Casa_Selection_Contacat)
                    {
                        options.Add(new Return.Entry._List._Options { Value = casa });
                    }

                    //Agregaremos un mensaje a la lista de options que enviaremos a telegram 
                    response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = options } };

                    //Agregaremos un mensaje a la lista de mensajes que enviaremos posteriormente
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Porfavor seleccione la casa" } });

                    //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                    response_Api.Answers = Answers;
                    response_Api.Parameters = new Return.Options { Status = 2 };

                    //Se genera la respuesta a telegram
                    return Ok(response_Api);
                }

                //En esta etapa ya se selecciono una casa
                if (Body.Status == 2)
                {

                    //Antes de continuar guardaremos la casa del residente a la que la persona entro
                    //Obtendremos la calle anteriormente seleccionada
                    var VariableCalle = db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Calle" && u.Flow == "Caseta_Registrar_Visita_Vehiculo" && u.User == Body.Username).FirstOrDefault();

                    //Obtendremos el Id del domicilio a partir de la calle y la casa
                    var Domicilio = db.T_Domicilios.Where(U => U.Calle == VariableCalle.Text && U.Casa == Body.Text).FirstOrDefault();

                    //Guardaremos la casa del residente
                    var Variable = db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Casa" && u.Flow == "Caseta_Registrar_Visita_Vehiculo" && u.User == Body.Username).FirstOrDefault();

                    // Domicilio above must match the saved street and Body.Text. Status 3 and
                    // status 9 both read this saved house ID.
                    if (Variable == null)
                    {
                        db.T_Variables.Add(new T_Variables { Flow = "Caseta_Registrar_Visita_Vehiculo", User = Body.Username, Name = "Casa", Number = Domicilio.ID, Chat = Body.Chatusername });
                    }
                    else
                    {
                        Variable.Number = Domicilio.ID;
                    }

                    // Saved before the summary is built, so the house is stored even if building
                    // the summary fails.
                    db.SaveChanges();


                    //Necesitamos obtener toda la informacion de los residentes que pertenezcan a la casa
                    var Residentes = db.T_Domicilios_Residentes.Where(u => u.Domicilio_ID == Domicilio.ID).ToList();
                    var Residentes_Texto = "";
                    var PermisosNombres = "";
                    var PermisosTemporalesNombres = "";

                    //Generaremos la lista de residentes 
                    foreach (var residente in Residentes)
                    {
                        Residentes_Texto = Residentes_Texto + WebUtility.HtmlEncode(residente.Nombre) + "(<a href=\"tel:" + WebUtility.HtmlEncode(residente.Celular) + "\">" + WebUtility.HtmlEncode(residente.Celular) + "</a>)" + "<br>";
                    }


                    // Unique permits that are unused and whose window contains the current moment,
                    // shown so the guard sees which visit types are pre-authorized.
                    var Permisos = db.T_Permisos.Where(u => u.Fecha_Inicio <= DateTime.Now && u.Fecha_Final >= DateTime.Now && u.Uso == 0 && u.Casa_ID == Domicilio.ID).ToList();
                    foreach (var Permiso in Permisos)
                    {
                        var Tipo = db.T_Tipos_Visitas.Where(u => u.ID == Permiso.Tipo_ID).FirstOrDefault();
                        // Entries are appended one after another with no <br> between them.
                        PermisosNombres = PermisosNombres + WebUtility.HtmlEncode(Tipo.Nombre) + " (" + WebUtility.HtmlEncode(Permiso.Comentarios) + ")";
                    }

                    // Temporary permits are listed by date and house only, with no Uso condition.
                    var PermisosTemporales = db.T_Permisos_Temporales.Where(u => u.Fecha_Inicio <= DateTime.Now && u.Fecha_Final >= DateTime.Now && u.Casa_ID == Domicilio.ID).ToList();
                    foreach (var Permiso in PermisosTemporales)
                    {
                        var Tipo = db.T_Tipos_Visitas.Where(u => u.ID == Permiso.Tipo_ID).FirstOrDefault();
                        PermisosTemporalesNombres = PermisosTemporalesNombres + WebUtility.HtmlEncode(Tipo.Nombre) + " (" + WebUtility.HtmlEncode(Permiso.Comentarios) + ")";
                    }


                    //Obtenemos la morosidad
                    var Morosidad = "";

                    // Any non-zero Morosidad shows Moroso in the summary. The final warning in
                    // status 9 appears only for exactly 1.
                    if (Domicilio.Morosidad == 0)
                    {
                        Morosidad = "&#x2705; Al corriente &#x2705;";
                    }
                    else
                    {
                        Morosidad = "&#x274C; Moroso &#x274C;";
                    }




                    //Agregar los permisos unicos
                    if (PermisosNombres.Length > 0) { PermisosNombres = "🎟 Permisos unicos" + "<br>" + PermisosNombres + "<br>"; }
                    if (PermisosTemporalesNombres.Length > 0) { PermisosTemporalesNombres = "🎫 Permisos temporales" + "<br>" + PermisosTemporalesNombres + "<br>"; }


                    // The closing question is appended when the message is added below, not here.
                    var Mensaje_Informacion = "🏠 Informacion del domicilio" + "<br>" + "<br>" + "📍 Ubicacion" + "<br>" + "🛣 Calle: " + WebUtility.HtmlEncode(Domicilio.Calle) + "<br>" + "🏡 Casa: " + WebUtility.HtmlEncode(Domicilio.Casa) + "<br>" + "<br>" + "🛌 Residentes" + "<br>" + Residentes_Texto + "<br>" + PermisosNombres + PermisosTemporalesNombres + "🧰 Mantenimiento: " + Morosidad;


                    //Generaremos las opciones que introduciran la persona visitante
                    var Tipos = db.T_Tipos_Visitas.OrderBy(u => u.Nombre).ToList();
                    // Types are offered in name order. Any type listed here can be chosen, whether
                    // or not the house has a permit for it.
                    foreach (var Tipo in Tipos)
                    {
                        // Value is the bare Nombre because status 3 finds the type by an exact
                        // Nombre match. The emoji goes only in the display Text, so the client
                        // must send back Value.
                        options.Add(new Return.Entry._List._Options { Value = Tipo.Nombre, Text = Tipo.Nombre + " " + Tipo.Emoji });
                    }

                    //Agregaremos un mensaje a la lista de mensajes que enviaremos posteriormente
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = Mensaje_Informacion + "<br>" + "<br>" + "Por favor selecciona el tipo de visita?" } });

                    //Agregaremos un mensaje a la lista de options que enviaremos a telegram 
                    response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = options } };

                    //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                    response_Api.Answers = Answers;
                    // Status 3 receives the chosen type name.
                    response_Api.Parameters = new Return.Options { Status = 3 };


                    //Se genera la respuesta a telegram
                    return Ok(response_Api);
                }

                //El status 3 obtendra el numero de tipo de visita
                if (Body.Status == 3)
                {
                    //Validamos que se selecciono correctamente una opcion de las correctas para poder seleccionarlo
                    var Tipo = db.T_Tipos_Visitas.Where(u => u.Nombre == Body.Text).FirstOrDefault();

                    //Guardaremos la el ID del tipo en la tabla de variables
                    var Variable = db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Tipo" && u.Flow == "Caseta_Registrar_Visita_Vehiculo" && u.User == Body.Username).FirstOrDefault();

                    // Tipo above must exist for Body.Text, or Tipo.ID throws and the flow ends.
                    if (Variable == null)
                    {
                        db.T_Variables.Add(new T_Variables { Flow = "Caseta_Registrar_Visita_Vehiculo", User = Body.Username, Name = "Tipo", Number = Tipo.ID, Chat = Body.Chatusername });
                    }
                    else
                    {
                        Variable.Number = Tipo.ID;
                    }

                    // Tipo is saved before the schedule and permit checks, so a rejected visit
                    // still leaves it stored. A restart from status 10 overwrites it when a type
                    // is chosen again.
                    db.SaveChanges();


                    // Obtenemos las horas de restricción para validar si esta permitido el ingreso en el horario actual
                    var hora_inicio = Tipo.Horario_Inicio.Split(":")[0];
                    // Horario_Inicio and Horario_Fin must be "HH:mm" text. Example: "08:30" gives
                    // hour 8 and minute 30. A value without ':' makes the [1] index throw.
                    // Non-digits make Convert.ToInt32 throw. An hour above 23 or a minute above 59
                    // makes the DateTime constructor throw. All three end the flow through the
                    // catch.
                    var minutos_inicio = Tipo.Horario_Inicio.Split(":")[1];
                    var hora_fin = Tipo.Horario_Fin.Split(":")[0];
                    var minutos_fin = Tipo.Horario_Fin.Split(":")[1];
                    var fecha_actual = DateTime.Now;
                    var fecha_ingreso_inicio = new DateTime(fecha_actual.Year, fecha_actual.Month, fecha_actual.Day, Convert.ToInt32(hora_inicio), Convert.ToInt32(minutos_inicio), 0);
                    // Both bounds are built on today's date with seconds set to 0. For "08:30" to
                    // "20:00" the allowed window is 08:30:00 to 20:00:00, both inclusive, so
                    // 20:00:30 is already outside. Start and end must fall on the same day, with
                    // start before end.
                    var fecha_ingreso_final = new DateTime(fecha_actual.Year, fecha_actual.Month, fecha_actual.Day, Convert.ToInt32(hora_fin), Convert.ToInt32(minutos_fin), 0);



                    //En caso de estar dentro de los horarios reestricitvos procedemos a enviar mensaje de aviso de hora restringida y volvemos a preguntar el tipo de visita
                    if (DateTime.Now < fecha_ingreso_inicio || DateTime.Now > fecha_ingreso_final)
                    {
                        //Agregaremos un mensaje a la lista de mensajes que enviaremos posteriormente
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Ingreso no permitido por horario fuera de tiempo permitido, le gustaria registrar otro ingreso?" } });

                        //Preguntamos si desea registrar otro ingreso
                        options.Add(new Return.Entry._List._Options { Value = "Si" });
                        options.Add(new Return.Entry._List._Options { Value = "No" });
                        response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = options } };


                        //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                        response_Api.Parameters = new Return.Options { Status = 10 };
                        response_Api.Answers = Answers;

                        //Se genera la respuesta a telegram
                        return Ok(response_Api);
                    }

                    //Obtenemos la casa a la que lo esta requiriendo
                    var VariableCasa = db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Casa" && u.Flow == "Caseta_Registrar_Visita_Vehiculo" && u.User == Body.Username).FirstOrDefault();

                    //Obtenemos el Id del domicilio a partir de la casa
                    var Domicilio = db.T_Domicilios.Where(U => U.ID == VariableCasa.Number).FirstOrDefault();



                    //En caso de que el tipo de visita sea permiso procederemos a validar si tiene o no el permiso emitido
                    if (Tipo.Permiso == 1)
                    {
                        //Buscamos si tenemos una coincidencia que cumpla las condiciones del tipo, casa, acceso y si lo obtenemos lo marcamos como usado ya que se accedio a la casa
                        var EncontroPermiso = false;

                        //Buscamos el permiso unico
                        var Permiso = db.T_Permisos.Where(u => u.Casa_ID == Domicilio.ID && u.Tipo_ID == Tipo.ID && u.Fecha_Inicio <= DateTime.Now && u.Fecha_Final >= DateTime.Now && u.Uso == 0).FirstOrDefault();
                        // A unique permit is consumed (Uso = 1) as soon as it is found, before the
                        // name, photo and vehicle are asked for. If the guard abandons the flow
                        // after this point, the permit stays used. When several unique permits of
                        // this type match, only the first one found is consumed.
                        if (Permiso != null)
                        {
                            EncontroPermiso = true;
                            // Both date bounds in the query above are inclusive, so a permit whose
                            // Fecha_Final equals the current moment still matches and is consumed.
                            Permiso.Uso = 1;
                            db.SaveChanges();
                        }

                        //Buscamos el permiso temporal
                        var PermisoTemporal = db.T_Permisos_Temporales.Where(u => u.Casa_ID == Domicilio.ID && u.Tipo_ID == Tipo.ID && u.Fecha_Inicio <= DateTime.Now && u.Fecha_Final >= DateTime.Now).FirstOrDefault();
                        // Temporary permits have no Uso flag here and are never consumed, so one
                        // can admit any number of visits within its dates. When a house has both
                        // kinds, the unique permit above is still consumed, even though the
                        // temporary one alone would have been enough.
                        if (PermisoTemporal != null)
                        {
                            EncontroPermiso = true;
                        }


                        //En caso de no existir Procedemos a negar el ingreso y preguntamos si desea registrar otro ingreso
                        if (EncontroPermiso == false)
                        {
                            //Agregaremos un mensaje a la lista de mensajes que enviaremos posteriormente
                            Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Ingreso no permitido no existe un permiso emitido por administracion, le gustaria registrar otro ingreso?" } });

                            //Preguntamos si desea registrar otro ingreso
                            options.Add(new Return.Entry._List._Options { Value = "Si" });
                            options.Add(new Return.Entry._List._Options { Value = "No" });
                            response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = options } };


                            //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                            response_Api.Parameters = new Return.Options { Status = 10 };
                            response_Api.Answers = Answers;

                            //Se genera la respuesta a telegram
                            return Ok(response_Api);
                        }
                    }


                    //Preguntaremos el nombre del visitante
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Cual es el nombre de la persona?" } });

                    //Agregaremos un mensaje a la lista de options que enviaremos a telegram 
                    response_Api.Question = new Return.Entry { Input = new Return.Entry._Input { Text = new Return.Entry._Input._Text { Placeholder = "Ejemplo Jose Lopez" } } };

                    //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                    response_Api.Answers = Answers;
                    // The name typed next is saved by status 4.
                    response_Api.Parameters = new Return.Options { Status = 4 };


                    //Se genera la respuesta a telegram
                    return Ok(response_Api);
                }

                //En esta etapa ya tenemos el tipo de visita por lo que procedemos a guardar el nombre de la persona
                if (Body.Status == 4)
                {
                    //Guardaremos el nombre en la tabla de variables
                    var Variable = db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Nombre" && u.Flow == "Caseta_Registrar_Visita_Vehiculo" && u.User == Body.Username).FirstOrDefault();


                    // The name is free text and is stored as typed.
                    if (Variable == null)
                    {
                        db.T_Variables.Add(new T_Variables { Flow = "Caseta_Registrar_Visita_Vehiculo", User = Body.Username, Name = "Nombre", Text = Body.Text, Chat = Body.Chatusername });
                    }
                    else
                    {
                        Variable.Text = Body.Text;
                    }

                    // Status 9 reads this name when it builds the entry.
                    db.SaveChanges();


                    //Enviaremos la solicitud de la imagen
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Favor de requerir una identificacion y tomar fotografia" } });


                    // Multiple = false asks for a single file, and status 5 reads only the first
                    // uploaded file.
                    response_Api.Question = new Return.Entry
                    {
                        File = new Return.Entry._File { Label = "Tomar fotografia", Multiple = false }
                    };

                    //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                    response_Api.Answers = Answers;
                    // The client must send the photo with Status 5.
                    response_Api.Parameters = new Return.Options { Status = 5 };


                    //Se genera la respuesta a telegram
                    return Ok(response_Api);
                }

                //En esta etapa mandaran la foto de la identificacion
                if (Body.Status == 5)
                {
                    //Obtendremos la ruta en la cual guardaremos temporalmente las fotos de identificaciones
                    var RouteTemp_Photo_Identification = db.T_Parametros.Where(u => u.Parametro == "IDENTIFICATION_PICTURE_LOCATION_TEMP_PATH").FirstOrDefault();

                    // Guardamos la imagen
                    var usuario = NombreSegmento(Body.Username);
                    // Like usuario above, the uploaded file name is cut to its last path segment,
                    // so neither value can add folders to the path. Example: "fotos/ine.jpg" is
                    // stored as "ine.jpg". UploadesFiles must hold at least one file, and only the
                    // first one is stored.
                    var nombreArchivo = NombreSegmento(Body.UploadesFiles[0].FileName);
                    var ruta = RouteTemp_Photo_Identification.Text + "/" + usuario;
                    // CreateDirectory also creates any missing parent folders of the configured
                    // temp root.
                    if (!Path.Exists(ruta))
                    {
                        Directory.CreateDirectory(ruta);
                    }
                    // A file with the same name already in this user's temp folder is replaced.
                    System.IO.File.WriteAllBytes(ruta + "/" + nombreArchivo, Body.UploadesFiles[0].Content);


                    //Guardamos la foto de la identificacion en variables
                    var Variable = db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Foto" && u.Flow == "Caseta_Registrar_Visita_Vehiculo" && u.User == Body.Username).FirstOrDefault();

                    if (Variable == null)
                    {
                        // Only the file name is stored. The folder is rebuilt from the user name
                        // in status 9, so both steps must use the same root and sanitizing.
                        db.T_Variables.Add(new T_Variables { Flow = "Caseta_Registrar_Visita_Vehiculo", User = Body.Username, Name = "Foto", Text = nombreArchivo, Chat = Body.Chatusername });
                    }
                    else
                    {
                        Variable.Text = nombreArchivo;
                    }

                    // Status 9 needs this file name to find and move the photo.
                    db.SaveChanges();



                    //Enviaremos la solicitud del modelo
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Cual es el modelo del vehiculo?" } });


                    response_Api.Question = new Return.Entry
                    {
                        Input = new Return.Entry._Input
                        {
                            Text = new Return.Entry._Input._Text { Placeholder = "Ejemplo Ford Fusion" }
                        }
                    };

                    //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                    response_Api.Answers = Answers;
                    // The model typed next is saved by status 6.
                    response_Api.Parameters = new Return.Options { Status = 6 };


                    //Se genera la respuesta a telegram
                    return Ok(response_Api);
                }

                //En esta etapa obtendremos la informacion del modelo del vehiculo
                if (Body.Status == 6)
                {
                    //Guardaremos el modelo en la tabla de variables
                    var Variable = db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Modelo" && u.Flow == "Caseta_Registrar_Visita_Vehiculo" && u.User == Body.Username).FirstOrDefault();

                    // Model is free text, stored as typed.
                    if (Variable == null)
                    {
                        db.T_Variables.Add(new T_Variables { Flow = "Caseta_Registrar_Visita_Vehiculo", User = Body.Username, Name = "Modelo", Text = Body.Text, Chat = Body.Chatusername });
                    }
                    else
                    {
                        Variable.Text = Body.Text;
                    }

                    db.SaveChanges();


                    //Enviaremos la solicitud de placas
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Cuales son las placas del vehiculo?" } });


                    response_Api.Question = new Return.Entry
                    {
                        Input = new Return.Entry._Input
                        {
                            Text = new Return.Entry._Input._Text { Placeholder = "Ejemplo XYZ-RTPE" }
                        }
                    };

                    //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                    response_Api.Answers = Answers;
                    // The plates typed next are saved by status 7.
                    response_Api.Parameters = new Return.Options { Status = 7 };


                    //Se genera la respuesta a telegram
                    return Ok(response_Api);
                }

                //En esta etapa obtendremos la informacion de las placas del vehiculo
                if (Body.Status == 7)
                {
                    //Guardaremos las placas en la tabla de variables
                    var Variable = db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Placas" && u.Flow == "Caseta_Registrar_Visita_Vehiculo" && u.User == Body.Username).FirstOrDefault();

                    // Plates are stored as typed. Consultar_Placa searches T_Domicilios_Vehiculos,
                    // not these visit vehicles.
                    if (Variable == null)
                    {
                        db.T_Variables.Add(new T_Variables { Flow = "Caseta_Registrar_Visita_Vehiculo", User = Body.Username, Name = "Placas", Text = Body.Text, Chat = Body.Chatusername });
                    }
                    else
                    {
                        Variable.Text = Body.Text;
                    }

                    db.SaveChanges();


                    //Enviaremos la solicitud de color
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Cual es el color del vehiculo?" } });


                    response_Api.Question = new Return.Entry
                    {
                        Input = new Return.Entry._Input
                        {
                            Text = new Return.Entry._Input._Text { Placeholder = "Ejemplo Rojo" }
                        }
                    };

                    //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                    response_Api.Answers = Answers;
                    // The color typed next is saved by status 8.
                    response_Api.Parameters = new Return.Options { Status = 8 };


                    //Se genera la respuesta a telegram
                    return Ok(response_Api);
                }

                //En esta etapa obtendremos la informacion del color
                if (Body.Status == 8)
                {
                    //Guardaremos el color en la tabla de variables
                    var Variable = db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Color" && u.Flow == "Caseta_Registrar_Visita_Vehiculo" && u.User == Body.Username).FirstOrDefault();

                    // Color is free text, stored as typed.
                    if (Variable == null)
                    {
                        db.T_Variables.Add(new T_Variables { Flow = "Caseta_Registrar_Visita_Vehiculo", User = Body.Username, Name = "Color", Text = Body.Text, Chat = Body.Chatusername });
                    }
                    else
                    {
                        Variable.Text = Body.Text;
                    }

                    db.SaveChanges();



                    //Mostraremos las opciones de tipo de vehiculo
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Cual es el tipo de vehiculo que esta ingresando" } });
                    // Value, without the emoji, is what status 9 stores as the vehicle type.
                    options.Add(new Return.Entry._List._Options { Value = "Automovil", Text="Automovil 🚙" });
                    options.Add(new Return.Entry._List._Options { Value = "Motocicleta", Text="Motocicleta 🛵" });
                    response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = options } };

                    //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                    response_Api.Answers = Answers;
                    // Status 9 receives the chosen type and writes everything.
                    response_Api.Parameters = new Return.Options { Status = 9 };


                    //Se genera la respuesta a telegram
                    return Ok(response_Api);
                }

                //En esta etapa obtendremos la informacion del tipo de vehiculo
                if (Body.Status == 9)
                {
                    //Guardaremos el tipo de vehiculo en la tabla de variables
                    var VariableVehiculo = db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Vehiculo" && u.Flow == "Caseta_Registrar_Visita_Vehiculo" && u.User == Body.Username).FirstOrDefault();

                    // The vehicle type is saved as a variable, but the new vehicle row below takes
                    // Body.Text directly. Both hold the same value in this request.
                    if (VariableVehiculo == null)
                    {
                        db.T_Variables.Add(new T_Variables { Flow = "Caseta_Registrar_Visita_Vehiculo", User = Body.Username, Name = "Vehiculo", Text = Body.Text, Chat = Body.Chatusername });
                    }
                    else
                    {
                        VariableVehiculo.Text = Body.Text;
                    }

                    // Every value this step reads was saved by statuses 2 through 9 of this flow,
                    // for the same chat and user.
                    db.SaveChanges();




                    // Obtenemos todos los datos necesarios para realizar el registro de ingreso junto con el vehiculo
                    //Obtenemos el nombre de la persona
                    var VariableNombre = db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Nombre" && u.Flow == "Caseta_Registrar_Visita_Vehiculo" && u.User == Body.Username).FirstOrDefault();
                    //Obtenemos el color
                    var VariableColor = db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Color" && u.Flow == "Caseta_Registrar_Visita_Vehiculo" && u.User == Body.Username).FirstOrDefault();
                    //Obtenemos el tipo
                    var VariableTipo = db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Tipo" && u.Flow == "Caseta_Registrar_Visita_Vehiculo" && u.User == Body.Username).FirstOrDefault();
                    //Obtenemos la casa
                    var VariableCasa = db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Casa" && u.Flow == "Caseta_Registrar_Visita_Vehiculo" && u.User == Body.Username).FirstOrDefault();
                    // The house comes from the ID saved in status 2, or from status 1 of
                    // Consultar_Codigo_Visita, since both write this key.
                    var Casa = db.T_Domicilios.Where(U => U.ID == VariableCasa.Number).FirstOrDefault();
                    //Obtenemos la ruta de la foto de la identificacion
                    var VariableFoto = db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Foto" && u.Flow == "Caseta_Registrar_Visita_Vehiculo" && u.User == Body.Username).FirstOrDefault();
                    var RouteTemp_Photo_Identification = db.T_Parametros.Where(u => u.Parametro == "IDENTIFICATION_PICTURE_LOCATION_TEMP_PATH").FirstOrDefault();
                    var RouteFinal_Photo_Identification = db.T_Parametros.Where(u => u.Parametro == "IDENTIFICATION_PICTURE_LOCATION_FINAL_PATH").FirstOrDefault();
                    // Must give the same segment status 5 used when it wrote the file, or the temp
                    // path misses it.
                    var usuario = NombreSegmento(Body.Username);
                    // This must rebuild exactly the path status 5 wrote to: temp root, then the
                    // sanitized user name, then the stored file name. If NombreSegmento or the "/"
                    // separator changes in one place only, Move looks for a file that is not
                    // there.
                    var RouteTemp = RouteTemp_Photo_Identification.Text + "/" + usuario + "/" + VariableFoto.Text;

                    //Obtenemos el modelo
                    var variableModelo = db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Modelo" && u.Flow == "Caseta_Registrar_Visita_Vehiculo" && u.User == Body.Username).FirstOrDefault();
                    //Obtenemos las placas
                    var variablePlacas = db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Placas" && u.Flow == "Caseta_Registrar_Visita_Vehiculo" && u.User == Body.Username).FirstOrDefault();

                    //Inserto el vehiculo en la base de datos
                    T_Vehiculos_Visita NuevoVehiculo = new T_Vehiculos_Visita() { Modelo = variableModelo.Text, Placas = variablePlacas.Text, Tipo = Body.Text, Color = VariableColor.Text, Comentarios = "" };
                    // A new visit vehicle row is created for every entry, even when the same
                    // plates came before.
                    db.T_Vehiculos_Visita.Add(NuevoVehiculo);
                    // The entry row needs NuevoVehiculo.ID. With a database-generated key that
                    // value is known only after this save, so the save must stay before
                    // IngresoVisitaVehiculo is built.
                    db.SaveChanges();

                    //Inserto el regstro de ingrso con el vehiculo
                    T_Ingreso_Visitas_Vehiculo IngresoVisitaVehiculo = new T_Ingreso_Visitas_Vehiculo { Fecha = DateTime.Now, Casa = Casa.ID, Vehiculo = NuevoVehiculo.ID, Identificacion = VariableFoto.Text, Nombre = VariableNombre.Text, Tipo_ID = VariableTipo.Number };
                    db.T_Ingreso_Visitas_Vehiculo.Add(IngresoVisitaVehiculo);
                    db.SaveChanges();


                    // Creamos la nueva ruta
                    var RutaNueva = RouteFinal_Photo_Identification.Text + "/" + usuario + "/" + IngresoVisitaVehiculo.ID;
                    // Each entry gets its own folder, so two visits with the same photo file name
                    // do not collide. The two-argument Move below throws if the destination file
                    // already exists, or if the temp file is missing. In either case the rows
                    // above are already committed and the catch reports the flow as ended.
                    if (!Path.Exists(RutaNueva))
                    {
                        Directory.CreateDirectory(RutaNueva);
                    }

                    // La movemos a la ruta correcta
                    System.IO.File.Move(RouteTemp, RutaNueva + "/" + VariableFoto.Text);



                    //Procedemos a enviar la confirmación del ingreso
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "✅El vehiculo y el ingreso fueron registrados correctamente✅" } });


                    //Si la casa esta morosa mandamos advertencia
                    if (Casa.Morosidad == 1)
                    {
                        // Residents are listed so the guard can call them. Only a Morosidad of
                        // exactly 1 reaches here.
                        var Residentes = db.T_Domicilios_Residentes.Where(u => u.Domicilio_ID == Casa.ID).ToList();
                        var Residentes_Texto = "";
                        // Names and numbers are encoded because the message is HTML.
                        foreach (var Residente in Residentes) { Residentes_Texto = Residentes_Texto + "<br>" + WebUtility.HtmlEncode(Residente.Nombre) + "(" + WebUtility.HtmlEncode(Residente.Celular) + ")"; }
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "⚠️El domicilio cuenta con morosidad, el residente debera acudir a caseta, puede contactarlo con los siguientes numeros⚠️" + "<br>" + Residentes_Texto } });
                    }



                    //Procedemos enviar el siguiente flujo complementario]
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Le gustaria realizar otro registro de ingreso en vehiculo?" } });

                    //Agregaremos un mensaje a la lista de options que enviaremos a telegram 
                    options.Add(new Return.Entry._List._Options { Value = "Si" });
                    options.Add(new Return.Entry._List._Options { Value = "No" });
                    response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = options } };


                    //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                    response_Api.Answers = Answers;
                    // Status 10 reads Si to restart at the street list.
                    response_Api.Parameters = new Return.Options { Status = 10 };

                    //Se genera la respuesta a telegram
                    return Ok(response_Api);
                }

                //En esta etapa la persona elija si quiere ingresar o si ya termino con el flujo
                if (Body.Status == 10)
                {
                    // Only the exact text "Si" restarts. Anything else ends the flow.
                    if (Body.Text == "Si")
                    {
                        //Obtendremos todas las calles disponibles
                        var Calles_Selection = db.T_Domicilios.Select(u => u.Calle).Distinct().OrderBy(u => u).ToList();

                        var numbers = Calles_Selection.Where(item => int.TryParse(item, out _)).OrderBy(item => int.Parse(item)).ToList();
                        var strings = Calles_Selection.Where(item => !int.TryParse(item, out _)).ToList();
                        var Calles_Selection_Contacat = numbers.Concat(strings).ToList();

                        //Estas calles las mostraremos mediante options asi sera mas facil para un click en vez de un escribe manual
                        foreach (var calle in Calles_Selection_Contacat)
                        {
                            options.Add(new Return.Entry._List._Options { Value = calle });
                        }

                        //Agregaremos un mensaje a la lista de options que enviaremos a telegram ====
                        response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = options } };

                        //Agregaremos un mensaje a la lista de mensajes que enviaremos posteriormente
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Porfavor seleccione la calle" } });

                        //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                        response_Api.Answers = Answers;
                        // The restart skips status 0 and sends the street list with Status 1.
                        response_Api.Parameters = new Return.Options { Status = 1 };

                        //Se genera la respuesta a telegram
                        return Ok(response_Api);
                    }

                    else
                    {
                        //Enviamos mensaje de flujo terminado
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Flujo terminado" } });

                        //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                        response_Api.Parameters = new Return.Options { Status = -1 };
                        response_Api.Answers = Answers;

                        //Se genera la respuesta a telegram
                        return Ok(response_Api);
                    }


                }

                //En caso de llegar aqui significa que el status no coincidio con ninguno de los impuestos en el flujo por lo que se dara por terminado el flujo
                Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Flujo terminado" } });

                //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                response_Api.Parameters = new Return.Options { Status = -1 };
                response_Api.Answers = Answers;
                return Ok(response_Api);
            }

            catch (Exception ex)
            {
                Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Ocurrio un error general en flows " + ex.Message } });
                Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Flujo terminado" } });
                response_Api.Parameters = new Return.Options { Status = -1 };
                response_Api.Answers = Answers;
                return Ok(response_Api);
            }
        }


        /// <summary>
        /// Steps: 0 open the scanner, 1 decode "&lt;Calle&gt;_&lt;Casa&gt;" and show the house
        /// summary, 2 Si/No to scan again. Nothing is written to the database.
        /// </summary>
        [HttpPost("[action]")]
        public ActionResult Consultar_Codigo_Residente([FromBody] Message Body)
        {

            //En este servicio se utilizara el campo text del json para una seleccion de opciones
            //Y el testo como entrada para textos especificos 

            //Variables que se utilizaran para realizar la operacion
            Return response_Api = new Return();
            List<Return.Message> Answers = new List<Return.Message>();
            List<Return.Entry._List._Options> options = new List<Return.Entry._List._Options>();

            try
            {
                //En esta primer parte comprobaremos si el status es 0, en caso de serio solicitaremos escanear el codigo
                if (Body.Status == 0)
                {
                    //Agregaremos un mensaje a la lista de options que enviaremos a telegram ====
                    response_Api.Question = new Return.Entry { Scanner = new Return.Entry._Scanner { Placeholder = "Escanear el codigo" } };

                    //Agregaremos un mensaje a la lista de mensajes que enviaremos posteriormente
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Porfavor escanee el codigo que presente el visitante" } });

                    //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                    response_Api.Answers = Answers;
                    // The scanned text comes back as Body.Text with Status 1.
                    response_Api.Parameters = new Return.Options { Status = 1 };

                    //Se genera la respuesta a telegram
                    return Ok(response_Api);

                }

                // Every rejection in this step returns Status 1 with the scanner open, so a bad
                // code only asks for another scan.
                if (Body.Status == 1)
                {
                    //Dividimos el texto
                    var Split = Body.Text.Split('_');

                    //Antes de continuar comprovamos que el texto sea valido sino preguntamos nuevamente
                    if (Split.Count() != 2)
                    {
                        //Agregaremos un mensaje a la lista de options que enviaremos a telegram ====
                        response_Api.Question = new Return.Entry { Scanner = new Return.Entry._Scanner { Placeholder = "Escanear el codigo" } };

                        //Agregaremos un mensaje a la lista de mensajes que enviaremos posteriormente
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "El codigo es invalido, intente con otro codigo porfavor" } });

                        //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                        response_Api.Answers = Answers;
                        // Wrong part counts come back here. Example: "5_12_x" has three parts and
                        // is rejected.
                        response_Api.Parameters = new Return.Options { Status = 1 };

                        //Se genera la respuesta a telegram
                        return Ok(response_Api);

                    }

                    // Obtenemos la calle y la casa
                    var CalleS = Split[0];
                    // The residence code has the shape "<Calle>_<Casa>". Example: "5_12" looks up
                    // street "5", house "12". A street or house name that itself contains '_'
                    // splits into more than two parts and is always rejected as invalid.
                    var CasaS = Split[1];


                    // Obtenemos los datos de la casa
                    var Casa = db.T_Domicilios.Where(u => u.Calle == CalleS && u.Casa == CasaS).FirstOrDefault();
                    // Street and house must both match exactly as stored, including letter case as
                    // the database compares it.
                    if (Casa == null)
                    {
                        // Agregaremos un mensaje a la lista de mensajes que enviaremos posteriormente
                        response_Api.Question = new Return.Entry { Scanner = new Return.Entry._Scanner { Placeholder = "Escanear el codigo" } };
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "El domicilio no existe, intente con otro codigo porfavor" } });
                        response_Api.Answers = Answers;
                        response_Api.Parameters = new Return.Options { Status = 1 };

                        //Se genera la respuesta a telegram
                        return Ok(response_Api);
                    }




                    //Necesitamos obtener toda la informacion de los residentes y vehiculos que pertenezcan a la casa
                    var Residentes = db.T_Domicilios_Residentes.Where(u => u.Domicilio_ID == Casa.ID).ToList();
                    // All vehicles and residents of the house are listed. The code identifies a
                    // house, not a person.
                    var Vehiculos = db.T_Domicilios_Vehiculos.Where(u => u.Domicilio_ID == Casa.ID).ToList();
                    var Residentes_Texto = "";
                    var Vehiculos_Texto = "";
                    var PermisosNombres = "";
                    var PermisosTemporalesNombres = "";

                    //Generaremos la lista de residentes 
                    foreach (var residente in Residentes)
                    {
                        Residentes_Texto = Residentes_Texto + WebUtility.HtmlEncode(residente.Nombre) + "(" + WebUtility.HtmlEncode(residente.Celular) + ")" + "<br>";
                    }

                    //Generaremos la lista de vehiculos
                    foreach (var vehiculo in Vehiculos)
                    {
                        Vehiculos_Texto = Vehiculos_Texto + WebUtility.HtmlEncode(vehiculo.Placas) + "(" + WebUtility.HtmlEncode(vehiculo.Modelo) + " " + WebUtility.HtmlEncode(vehiculo.Color) + ")" + "<br>";
                    }


                    //Generaremos la lista de permisos
                    var Permisos = db.T_Permisos.Where(u => u.Fecha_Inicio <= DateTime.Now && u.Fecha_Final >= DateTime.Now && u.Uso == 0 && u.Casa_ID == Casa.ID).ToList();
                    // Entries are appended with no separator between them.
                    foreach (var Permiso in Permisos)
                    {
                        var Tipo = db.T_Tipos_Visitas.Where(u => u.ID == Permiso.Tipo_ID).FirstOrDefault();
                        PermisosNombres = PermisosNombres + WebUtility.HtmlEncode(Tipo.Nombre) + " (" + WebUtility.HtmlEncode(Permiso.Comentarios) + ")";
                    }

                    //Generaremos la lista de permisos temporales
                    var PermisosTemporales = db.T_Permisos_Temporales.Where(u => u.Fecha_Inicio <= DateTime.Now && u.Fecha_Final >= DateTime.Now && u.Casa_ID == Casa.ID).ToList();
                    foreach (var Permiso in PermisosTemporales)
                    {
                        var Tipo = db.T_Tipos_Visitas.Where(u => u.ID == Permiso.Tipo_ID).FirstOrDefault();
                        PermisosTemporalesNombres = PermisosTemporalesNombres + WebUtility.HtmlEncode(Tipo.Nombre) + " (" + WebUtility.HtmlEncode(Permiso.Comentarios) + ")";
                    }

                    //Obtenemos la morosidad
                    var Morosidad = "";

                    // Any non-zero value shows Moroso.
                    if (Casa.Morosidad == 0)
                    {
                        Morosidad = "&#x2705; Al corriente &#x2705;";
                    }
                    else
                    {
                        Morosidad = "&#x274C; Moroso &#x274C;";
                    }




                    //Agregar los permisos unicos
                    if (PermisosNombres.Length > 0) { PermisosNombres = "🎟 Permisos unicos" + "<br>" + PermisosNombres + "<br>"; }
                    if (PermisosTemporalesNombres.Length > 0) { PermisosTemporalesNombres = "🎫 Permisos temporales" + "<br>" + PermisosTemporalesNombres + "<br>"; }


                    // The closing question asks about scanning again, matching status 2.
                    var Mensaje_Informacion = "🏠 Informacion del domicilio" + "<br>" + "<br>" + "📍 Ubicacion" + "<br>" + "🛣 Calle: " + WebUtility.HtmlEncode(Casa.Calle) + "<br>" + "🏡 Casa: " + WebUtility.HtmlEncode(Casa.Casa) + "<br>" + "<br>" + "🛌 Residentes" + "<br>" + Residentes_Texto + "<br>" + "🚙 Vehiculos" + "<br>" + Vehiculos_Texto + "<br>" + PermisosNombres + PermisosTemporalesNombres + "🧰 Mantenimiento: " + Morosidad + "<br>" + "<br>" + "Te gustaria escanear otro codigo?";

                    //Agregaremos un mensaje a la lista de options que enviaremos a telegram 
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = Mensaje_Informacion } });

                    //Agregaremos un mensaje a la lista de options que enviaremos a telegram 
                    response_Api.Question = new Return.Entry
                    {
                        List = new Return.Entry._List
                        {
                            Options = new List<Return.Entry._List._Options>
                            {
                                new Return.Entry._List._Options { Value = "Si" },
                                new Return.Entry._List._Options { Value = "No" }
                            }
                        }
                    };



                    //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                    response_Api.Parameters = new Return.Options { Status = 2 };
                    response_Api.Answers = Answers;


                    //Se genera la respuesta a telegram
                    return Ok(response_Api);
                }

                if (Body.Status == 2)
                {
                    // Si reopens the scanner with Status 1. Anything else ends the flow.
                    if (Body.Text == "Si")
                    {
                        //Procedemos a enviar nuevamente la cámara para escanear
                        response_Api.Question = new Return.Entry { Scanner = new Return.Entry._Scanner { Placeholder = "Escanear el codigo" } };
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Porfavor escanee el codigo que presente el visitante" } });

                        //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                        response_Api.Answers = Answers;
                        response_Api.Parameters = new Return.Options { Status = 1 };

                        //Se genera la respuesta a telegram
                        return Ok(response_Api);
                    }

                    else
                    {
                        //Enviamos mensaje de flujo terminado
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Flujo terminado" } });

                        //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                        response_Api.Parameters = new Return.Options { Status = -1 };
                        response_Api.Answers = Answers;

                        //Se genera la respuesta a telegram
                        return Ok(response_Api);
                    }


                }

                //En caso de llegar aqui significa que el status no coincidio con ninguno de los impuestos en el flujo por lo que se dara por terminado el flujo
                Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Flujo terminado" } });

                //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                response_Api.Parameters = new Return.Options { Status = -1 };
                response_Api.Answers = Answers;
                return Ok(response_Api);
            }

            catch (Exception ex)
            {
                Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Ocurrio un error general en flows " + ex.Message } });
                Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Flujo terminado" } });
                response_Api.Parameters = new Return.Options { Status = -1 };
                response_Api.Answers = Answers;
                return Ok(response_Api);
            }
        }


        /// <summary>
        /// Steps: 0 open the scanner, 1 validate the permit code, 2 confirm, 3 choose vehicle or
        /// pedestrian, 4 to 8 vehicle path, 9 and 10 pedestrian path, 11 Si/No to scan again. The
        /// permit is marked used only when an entry is finished in 8 or 10.
        /// </summary>
        [HttpPost("[action]")]
        public ActionResult Consultar_Codigo_Visita([FromBody] Message Body)
        {

            //En este servicio se utilizara el campo text del json para una seleccion de opciones
            //Y el testo como entrada para textos especificos 

            //Variables que se utilizaran para realizar la operacion
            Return response_Api = new Return();
            List<Return.Message> Answers = new List<Return.Message>();
            List<Return.Entry._List._Options> options = new List<Return.Entry._List._Options>();

            try
            {
                //En esta primer parte comprobaremos si el status es 0, en caso de serio solicitaremos escanear el codigo
                if (Body.Status == 0)
                {
                    //Agregaremos un mensaje a la lista de options que enviaremos a telegram ====
                    response_Api.Question = new Return.Entry { Scanner = new Return.Entry._Scanner { Placeholder = "Escanear el codigo" } };

                    //Agregaremos un mensaje a la lista de mensajes que enviaremos posteriormente
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Porfavor escanee el codigo que presente el visitante" } });

                    //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                    response_Api.Answers = Answers;
                    response_Api.Parameters = new Return.Options { Status = 1 };

                    //Se genera la respuesta a telegram
                    return Ok(response_Api);

                }

                // Every rejection in this step, except a non-numeric ID, returns Status 1 with the
                // scanner so the guard can rescan.
                if (Body.Status == 1)
                {
                    //Dividimos el texto
                    var Split = Body.Text.Split('_');

                    //Antes de continuar comprovamos que el texto sea valido sino preguntamos nuevamente
                    if (Split.Count() != 4)
                    {
                        //Agregaremos un mensaje a la lista de options que enviaremos a telegram ====
                        response_Api.Question = new Return.Entry { Scanner = new Return.Entry._Scanner { Placeholder = "Escanear el codigo" } };

                        //Agregaremos un mensaje a la lista de mensajes que enviaremos posteriormente
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "El codigo es invalido, intente con otro codigo porfavor" } });

                        //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                        response_Api.Answers = Answers;
                        // A text without exactly three '_' separators comes back here.
                        response_Api.Parameters = new Return.Options { Status = 1 };

                        //Se genera la respuesta a telegram
                        return Ok(response_Api);

                    }

                    //Obtenemos el codigo 
                    var CodeID = Convert.ToInt32(Split[3]);
                    // The scanned text must split on '_' into exactly four parts, and only the
                    // fourth is used: the numeric ID of a T_Permisos row. Example: "a_b_c_57"
                    // reads permit 57. A non-numeric fourth part makes Convert.ToInt32 throw, and
                    // the catch ends the flow instead of asking for a rescan.
                    // T_Permisos_Temporales rows are never looked up through this code.
                    var Code = db.T_Permisos.Where(u => u.ID == CodeID).FirstOrDefault();

                    // An ID with no T_Permisos row is treated the same as a malformed code.
                    if (Code == null)
                    {
                        // Agregaremos un mensaje a la lista de mensajes que enviaremos posteriormente
                        response_Api.Question = new Return.Entry { Scanner = new Return.Entry._Scanner { Placeholder = "Escanear el codigo" } };
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "El codigo es invalido, intente con otro codigo porfavor" } });
                        response_Api.Answers = Answers;
                        response_Api.Parameters = new Return.Options { Status = 1 };

                        //Se genera la respuesta a telegram
                        return Ok(response_Api);
                    }

                    //Guardamos el codigo en las variables
                    var Variable = db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Codigo" && u.Flow == "Caseta_Registrar_Visita_Vehiculo" && u.User == Body.Username).FirstOrDefault();

                    // This action stores Codigo, Casa, Nombre, Foto, Modelo, Placas and Color
                    // under the same flow key as Registrar_Visita_Vehiculo. For the same chat and
                    // user, both actions therefore read and overwrite the same rows. A value left
                    // by one action is overwritten by the other, never cleared.
                    if (Variable == null)
                    {
                        db.T_Variables.Add(new T_Variables { Flow = "Caseta_Registrar_Visita_Vehiculo", User = Body.Username, Name = "Codigo", Number = Code.ID, Chat = Body.Chatusername });
                    }
                    else
                    {
                        Variable.Number = Code.ID;
                    }

                    // Codigo and Casa are stored before the Uso and date checks, so a code
                    // rejected below still leaves them saved. The next scan overwrites them before
                    // any later step reads them.
                    db.SaveChanges();

                    //Obtenemos la casa
                    //Obtenemos el Id del domicilio a partir de la casa
                    var Domicilio = db.T_Domicilios.Where(U => U.ID == Code.Casa_ID).FirstOrDefault();

                    // Covers a permit whose Casa_ID points to no house. Codigo is already saved at
                    // this point.
                    if (Domicilio == null)
                    {
                        // Agregaremos un mensaje a la lista de mensajes que enviaremos posteriormente
                        response_Api.Question = new Return.Entry { Scanner = new Return.Entry._Scanner { Placeholder = "Escanear el codigo" } };
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "El domicilio no existe, intente con otro codigo porfavor" } });
                        response_Api.Answers = Answers;
                        response_Api.Parameters = new Return.Options { Status = 1 };

                        //Se genera la respuesta a telegram
                        return Ok(response_Api);
                    }


                    //Guardaremos la casa de la persona en variables
                    var VariableCasa = db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Casa" && u.Flow == "Caseta_Registrar_Visita_Vehiculo" && u.User == Body.Username).FirstOrDefault();

                    // The house is saved under the vehicle flow key because statuses 8 and 10 both
                    // read it from there.
                    if (VariableCasa == null)
                    {
                        db.T_Variables.Add(new T_Variables { Flow = "Caseta_Registrar_Visita_Vehiculo", User = Body.Username, Name = "Casa", Number = Domicilio.ID, Chat = Body.Chatusername });
                    }
                    else
                    {
                        VariableCasa.Number = Domicilio.ID;
                    }

                    // Saved before the checks below, so a rejected code still leaves Casa stored
                    // until the next scan.
                    db.SaveChanges();

                    //Antes de mostrarle el codigo validaremos que no este ya utilizado
                    if (Code.Uso == 1)
                    {
                        // A used, early or expired code returns to status 1 with the scanner open,
                        // so the guard can rescan without restarting the flow.
                        response_Api.Question = new Return.Entry { Scanner = new Return.Entry._Scanner { Placeholder = "Escanear el codigo" } };
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "⚠️El codigo ya fue utilizado anteriormente⚠️, intente con otro codigo porfavor" } });
                        response_Api.Answers = Answers;
                        response_Api.Parameters = new Return.Options { Status = 1 };
                        return Ok(response_Api);
                    }

                    //Validamos la fecha
                    if (DateTime.Now < Code.Fecha_Inicio || DateTime.Now > Code.Fecha_Final)
                    {
                        response_Api.Question = new Return.Entry { Scanner = new Return.Entry._Scanner { Placeholder = "Escanear el codigo" } };
                        // The two checks give different texts. Both bounds are inclusive, so a
                        // scan exactly at Fecha_Inicio or Fecha_Final passes the test above and
                        // never reaches here.
                        if (DateTime.Now < Code.Fecha_Inicio) { Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "El codigo es valido sin embargo aun no es hora de permitir el ingreso, intente con otro codigo porfavor" } }); }
                        if (DateTime.Now > Code.Fecha_Final) { Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "El codigo es invalido ya se encuentra expirado, intente con otro codigo porfavor" } }); }
                        response_Api.Answers = Answers;
                        response_Api.Parameters = new Return.Options { Status = 1 };
                        return Ok(response_Api);
                    }




                    //Generaremos la lista de permisos
                    var Permisos = "";
                    // Only the scanned permit is listed, unlike Consultar_Codigo_Residente, which
                    // lists every open permit of the house. Tipo_ID must match a T_Tipos_Visitas
                    // row.
                    var Tipo = db.T_Tipos_Visitas.Where(u => u.ID == Code.Tipo_ID).FirstOrDefault();
                    var Comentario = "";
                    // An empty Comentarios adds nothing; the parenthesis appears only when there
                    // is text.
                    if (Code.Comentarios.Length > 0){ Comentario = " (" + WebUtility.HtmlEncode(Code.Comentarios) + ")"; }
                    Permisos = Permisos + "-" + WebUtility.HtmlEncode(Tipo.Nombre) + ", " + WebUtility.HtmlEncode(Code.Nombre) + Comentario + "<br>";

                    //Obtenemos la morosidad
                    var Morosidad = "";
                    // Any non-zero value shows Moroso. The warning after the entry is written
                    // appears only for exactly 1.
                    if (Domicilio.Morosidad == 0){ Morosidad = "✅ Al corriente ✅"; }else{ Morosidad = "❌ Moroso ❌"; }

                    //Agregar los permisos unicos
                    if (Permisos.Length > 0) { Permisos = "🎟 Permisos unicos" + "<br>" + Permisos + "<br>"; }

                    // The closing question asks whether to register the entry, and status 2 reads
                    // the answer.
                    var Mensaje_Informacion = "✅El codigo es valido✅" + "<br>" + "<br>" + "🏠Domicilio: " + WebUtility.HtmlEncode(Domicilio.Calle) + " " + WebUtility.HtmlEncode(Domicilio.Casa) + "<br>" + "<br>" + Permisos + "🧰 Mantenimiento: " + Morosidad + "<br>" + "<br>" + "Te gustaria registrar el ingreso?";
                    
                    //Agregaremos un mensaje a la lista de options que enviaremos a telegram 
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = Mensaje_Informacion } });

                    //Agregaremos un mensaje a la lista de options que enviaremos a telegram 
                    response_Api.Question = new Return.Entry
                    {
                        List = new Return.Entry._List
                        {
                            Options = new List<Return.Entry._List._Options>
                            {
                                new Return.Entry._List._Options { Value = "Si" },
                                new Return.Entry._List._Options { Value = "No" }
                            }
                        }
                    };



                    //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                    response_Api.Parameters = new Return.Options { Status = 2 };
                    response_Api.Answers = Answers;


                    //Se genera la respuesta a telegram
                    return Ok(response_Api);
                }

                if (Body.Status == 2)
                {
                    // Si moves on to choosing vehicle or pedestrian. Any other answer goes to
                    // status 11, which offers another scan.
                    if (Body.Text == "Si")
                    {
                        //Ahora mandaremos a seleccionar el tipo de visitante
                        response_Api.Question = new Return.Entry
                        {
                            List = new Return.Entry._List
                            {
                                Options = new List<Return.Entry._List._Options>
                                {
                                    new Return.Entry._List._Options { Value = "Vehiculo" },
                                    new Return.Entry._List._Options { Value = "Peaton" }
                                }
                            }
                        };

                        //Agregaremos un mensaje a la lista de options que enviaremos a telegram 
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Cual es el tipo de ingreso que se registrara?" } });

                        //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                        response_Api.Answers = Answers;
                        // Status 3 expects exactly "Vehiculo" or "Peaton".
                        response_Api.Parameters = new Return.Options { Status = 3 };

                        //Se genera la respuesta a telegram
                        return Ok(response_Api);
                    }

                    //Preguntamos si desea registrar el ingreso de otro codigo
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Te gustaria registrar el ingreso de otro codigo?" } });

                    //Agregaremos un mensaje a la lista de options que enviaremos a telegram 
                    response_Api.Question = new Return.Entry
                    {
                        List = new Return.Entry._List
                        {
                            Options = new List<Return.Entry._List._Options>
                            {
                                new Return.Entry._List._Options { Value = "Si" },
                                new Return.Entry._List._Options { Value = "No" }
                            }
                        }
                    };

                    //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                    response_Api.Parameters = new Return.Options { Status = 11 };
                    // Status 11 reopens the scanner on Si.
                    response_Api.Answers = Answers;

                    //Se genera la respuesta a telegram
                    return Ok(response_Api);
                }

                //En esta etapa la persona selecciona el tipo
                if (Body.Status == 3)
                {
                    //Ahora mandaremos a seleccionar el tipo de visitante
                    if (Body.Text == "Vehiculo")
                    {
                        //Pedimos el nombre de la persona
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Cual es el nombre de la persona?" } });

                        //Agregaremos un mensaje a la lista de options que enviaremos a telegram 
                        response_Api.Question = new Return.Entry { Input = new Return.Entry._Input { Text = new Return.Entry._Input._Text { Placeholder = "Ejemplo Jose Lopez" } } };

                        //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                        response_Api.Answers = Answers;
                        // The vehicle path continues at 4 (name), then 5 (photo), 6 (model), 7
                        // (plates) and 8 (color and final write).
                        response_Api.Parameters = new Return.Options { Status = 4 };

                        //Se genera la respuesta a telegram
                        return Ok(response_Api);
                    }

                    if (Body.Text == "Peaton")
                    {
                        //Pedimos el nombre de la persona
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Cual es el nombre de la persona?" } });

                        //Agregaremos un mensaje a la lista de options que enviaremos a telegram 
                        response_Api.Question = new Return.Entry { Input = new Return.Entry._Input { Text = new Return.Entry._Input._Text { Placeholder = "Ejemplo Jose Lopez" } } };

                        //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                        response_Api.Answers = Answers;
                        // The pedestrian path jumps to 9 (name) and 10 (photo and final write),
                        // skipping the vehicle steps.
                        response_Api.Parameters = new Return.Options { Status = 9 };

                        //Se genera la respuesta a telegram
                        return Ok(response_Api);
                    }


                    //Volvemos a preguntar el tipo de ingreso
                    response_Api.Question = new Return.Entry
                    {
                        List = new Return.Entry._List
                        {
                            Options = new List<Return.Entry._List._Options>
                            {
                                new Return.Entry._List._Options { Value = "Vehiculo" },
                                new Return.Entry._List._Options { Value = "Peaton" }
                            }
                        }
                    };
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "No selecciono ninguna opcion valida, Cual es el tipo de ingreso que se registrara?" } });

                    //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                    response_Api.Answers = Answers;
                    // Any other text repeats status 3 with the same two options.
                    response_Api.Parameters = new Return.Options { Status = 3 };

                    //Se genera la respuesta a telegram
                    return Ok(response_Api);
                }


                //En esta etapa tendremos el nombre por lo que mandaremos a requerir la foto de identificacion
                if (Body.Status == 4)
                {
                    //Guardamos el nombre de la persona en las variables
                    var VariableNombre = db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Nombre" && u.Flow == "Caseta_Registrar_Visita_Vehiculo" && u.User == Body.Username).FirstOrDefault();

                    // The name goes under the vehicle flow key here. The pedestrian path saves its
                    // name under Caseta_Registrar_Visita_Peaton in status 9.
                    if (VariableNombre == null)
                    {
                        db.T_Variables.Add(new T_Variables { Flow = "Caseta_Registrar_Visita_Vehiculo", User = Body.Username, Name = "Nombre", Text = Body.Text, Chat = Body.Chatusername });
                    }
                    else
                    {
                        VariableNombre.Text = Body.Text;
                    }

                    // Status 8 reads this name when it builds the entry.
                    db.SaveChanges();



                    //Enviaremos la solicitud de la imagen
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Favor de requerir una identificacion y tomar fotografia" } });


                    response_Api.Question = new Return.Entry
                    {
                        File = new Return.Entry._File { Label = "Tomar fotografia", Multiple = false }
                    };

                    //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                    response_Api.Answers = Answers;
                    // The client must send the photo with Status 5.
                    response_Api.Parameters = new Return.Options { Status = 5 };


                    //Se genera la respuesta a telegram
                    return Ok(response_Api);
                }

                //En esta etapa mandaran la foto de la identificacion
                if (Body.Status == 5)
                {
                    //Obtendremos la ruta en la cual guardaremos temporalmente las fotos de identificaciones
                    var RouteTemp_Photo_Identification = db.T_Parametros.Where(u => u.Parametro == "IDENTIFICATION_PICTURE_LOCATION_TEMP_PATH").FirstOrDefault();

                    // Guardamos la imagen
                    var usuario = NombreSegmento(Body.Username);
                    // Only the last path segment of the user name and of the first uploaded file
                    // is used, and at least one file must be present. A name that reduces to
                    // empty, "." or ".." throws and the flow ends.
                    var nombreArchivo = NombreSegmento(Body.UploadesFiles[0].FileName);
                    var ruta = RouteTemp_Photo_Identification.Text + "/" + usuario;
                    if (!Path.Exists(ruta))
                    {
                        Directory.CreateDirectory(ruta);
                    }
                    // A file with the same name already in this user's temp folder is replaced.
                    System.IO.File.WriteAllBytes(ruta + "/" + nombreArchivo, Body.UploadesFiles[0].Content);


                    //Guardamos la foto de la identificacion en variables
                    var Variable = db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Foto" && u.Flow == "Caseta_Registrar_Visita_Vehiculo" && u.User == Body.Username).FirstOrDefault();

                    if (Variable == null)
                    {
                        // Only the file name is stored. Status 8 rebuilds the folder from the temp
                        // root and the user name.
                        db.T_Variables.Add(new T_Variables { Flow = "Caseta_Registrar_Visita_Vehiculo", User = Body.Username, Name = "Foto", Text = nombreArchivo, Chat = Body.Chatusername });
                    }
                    else
                    {
                        Variable.Text = nombreArchivo;
                    }

                    db.SaveChanges();


                    //Enviaremos la solicitud del modelo
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Cual es el modelo del vehiculo?" } });


                    response_Api.Question = new Return.Entry
                    {
                        Input = new Return.Entry._Input
                        {
                            Text = new Return.Entry._Input._Text { Placeholder = "Ejemplo Ford Fusion" }
                        }
                    };

                    //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                    response_Api.Answers = Answers;
                    // The model typed next is saved by status 6.
                    response_Api.Parameters = new Return.Options { Status = 6 };


                    //Se genera la respuesta a telegram
                    return Ok(response_Api);
                }

                //En esta etapa obtendremos la informacion del modelo del vehiculo
                if (Body.Status == 6)
                {
                    //Guardaremos el modelo en la tabla de variables
                    var Variable = db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Modelo" && u.Flow == "Caseta_Registrar_Visita_Vehiculo" && u.User == Body.Username).FirstOrDefault();

                    // Stored as typed.
                    if (Variable == null)
                    {
                        db.T_Variables.Add(new T_Variables { Flow = "Caseta_Registrar_Visita_Vehiculo", User = Body.Username, Name = "Modelo", Text = Body.Text, Chat = Body.Chatusername });
                    }
                    else
                    {
                        Variable.Text = Body.Text;
                    }

                    db.SaveChanges();


                    //Enviaremos la solicitud de placas
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Cuales son las placas del vehiculo?" } });


                    response_Api.Question = new Return.Entry
                    {
                        Input = new Return.Entry._Input
                        {
                            Text = new Return.Entry._Input._Text { Placeholder = "Ejemplo XYZ-RTPE" }
                        }
                    };

                    //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                    response_Api.Answers = Answers;
                    // The plates typed next are saved by status 7.
                    response_Api.Parameters = new Return.Options { Status = 7 };


                    //Se genera la respuesta a telegram
                    return Ok(response_Api);
                }

                //En esta etapa obtendremos la informacion de las placas del vehiculo
                if (Body.Status == 7)
                {
                    //Guardaremos las placas en la tabla de variables
                    var Variable = db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Placas" && u.Flow == "Caseta_Registrar_Visita_Vehiculo" && u.User == Body.Username).FirstOrDefault();

                    if (Variable == null)
                    {
                        db.T_Variables.Add(new T_Variables { Flow = "Caseta_Registrar_Visita_Vehiculo", User = Body.Username, Name = "Placas", Text = Body.Text, Chat = Body.Chatusername });
                    }
                    else
                    {
                        Variable.Text = Body.Text;
                    }

                    db.SaveChanges();


                    //Enviaremos la solicitud de color
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Cual es el color del vehiculo?" } });


                    response_Api.Question = new Return.Entry
                    {
                        Input = new Return.Entry._Input
                        {
                            Text = new Return.Entry._Input._Text { Placeholder = "Ejemplo Rojo" }
                        }
                    };

                    //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                    response_Api.Answers = Answers;
                    // Status 8 saves the color and writes the entry.
                    response_Api.Parameters = new Return.Options { Status = 8 };


                    //Se genera la respuesta a telegram
                    return Ok(response_Api);
                }

                //En esta etapa obtendremos el color y registraremos el ingreso con el vehiculo
                if (Body.Status == 8)
                {
                    //Guardaremos el color en la tabla de variables
                    var VariableColor = db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Color" && u.Flow == "Caseta_Registrar_Visita_Vehiculo" && u.User == Body.Username).FirstOrDefault();

                    // The color is saved as a variable, but the vehicle row below takes Body.Text
                    // directly. Both hold the same value in this request.
                    if (VariableColor == null)
                    {
                        db.T_Variables.Add(new T_Variables { Flow = "Caseta_Registrar_Visita_Vehiculo", User = Body.Username, Name = "Color", Text = Body.Text, Chat = Body.Chatusername });
                    }
                    else
                    {
                        VariableColor.Text = Body.Text;
                    }

                    // Every value read below was saved by statuses 1, 4, 5, 6 and 7 of this
                    // action, for the same chat and user.
                    db.SaveChanges();


                    // Obtenemos todos los datos necesarios para realizar el registro de ingreso junto con el vehiculo
                    //Obtenemos la casa
                    var VariableCasa = db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Casa" && u.Flow == "Caseta_Registrar_Visita_Vehiculo" && u.User == Body.Username).FirstOrDefault();
                    // The house ID comes from status 1, where it was taken from the scanned
                    // permit.
                    var Casa = db.T_Domicilios.Where(U => U.ID == VariableCasa.Number).FirstOrDefault();
                    //Obtenemos el nombre de la persona
                    var VariableNombre = db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Nombre" && u.Flow == "Caseta_Registrar_Visita_Vehiculo" && u.User == Body.Username).FirstOrDefault();
                    //Obtenemos el permiso escaneado, que da el tipo de visita
                    var VariableCodigo = db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Codigo" && u.Flow == "Caseta_Registrar_Visita_Vehiculo" && u.User == Body.Username).FirstOrDefault();
                    // Tipo_ID for the entry comes from the scanned permit, not from a choice the
                    // guard makes as in Registrar_Visita_Vehiculo. The permit must still exist at
                    // this step.
                    var Permiso = db.T_Permisos.Where(u => u.ID == VariableCodigo.Number).FirstOrDefault();
                    //Obtenemos la ruta de la foto de la identificacion
                    var VariableFoto = db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Foto" && u.Flow == "Caseta_Registrar_Visita_Vehiculo" && u.User == Body.Username).FirstOrDefault();
                    var RouteTemp_Photo_Identification = db.T_Parametros.Where(u => u.Parametro == "IDENTIFICATION_PICTURE_LOCATION_TEMP_PATH").FirstOrDefault();
                    var RouteFinal_Photo_Identification = db.T_Parametros.Where(u => u.Parametro == "IDENTIFICATION_PICTURE_LOCATION_FINAL_PATH").FirstOrDefault();
                    // Must give the same segment status 5 used when it wrote the file.
                    var usuario = NombreSegmento(Body.Username);
                    // Same temp path as status 5 of this action built: temp root, sanitized user
                    // name, stored file name. Keep the two in step.
                    var RouteTemp = RouteTemp_Photo_Identification.Text + "/" + usuario + "/" + VariableFoto.Text;

                    //Obtenemos el modelo
                    var variableModelo = db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Modelo" && u.Flow == "Caseta_Registrar_Visita_Vehiculo" && u.User == Body.Username).FirstOrDefault();
                    //Obtenemos las placas
                    var variablePlacas = db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Placas" && u.Flow == "Caseta_Registrar_Visita_Vehiculo" && u.User == Body.Username).FirstOrDefault();

                    //Inserto el vehiculo en la base de datos
                    T_Vehiculos_Visita NuevoVehiculo = new T_Vehiculos_Visita() { Modelo = variableModelo.Text, Placas = variablePlacas.Text, Color = Body.Text, Comentarios = "" };
                    // Each entry creates its own visit vehicle row, even for plates seen before.
                    db.T_Vehiculos_Visita.Add(NuevoVehiculo);
                    // The entry below needs NuevoVehiculo.ID, which is known only after this save
                    // when the key is generated by the database.
                    db.SaveChanges();

                    //Inserto el regstro de ingrso con el vehiculo
                    T_Ingreso_Visitas_Vehiculo IngresoVisitaVehiculo = new T_Ingreso_Visitas_Vehiculo { Fecha = DateTime.Now, Casa = Casa.ID, Vehiculo = NuevoVehiculo.ID, Identificacion = VariableFoto.Text, Nombre = VariableNombre.Text, Tipo_ID = Permiso.Tipo_ID };
                    db.T_Ingreso_Visitas_Vehiculo.Add(IngresoVisitaVehiculo);
                    // Saved before the move because the final folder is named after this entry's
                    // ID.
                    db.SaveChanges();


                    // Creamos la nueva ruta
                    var RutaNueva = RouteFinal_Photo_Identification.Text + "/" + usuario + "/" + IngresoVisitaVehiculo.ID;
                    if (!Path.Exists(RutaNueva))
                    {
                        Directory.CreateDirectory(RutaNueva);
                    }

                    // La movemos a la ruta correcta
                    System.IO.File.Move(RouteTemp, RutaNueva + "/" + VariableFoto.Text);


                    //Finalizamos el codigo para que no pueda utilizarlo de nuevo
                    Permiso.Uso = 1;
                    // This save is what marks the permit as used, and it runs only after the photo
                    // has been moved. If the move throws, the vehicle and entry rows are already
                    // saved but Uso stays 0, so the same code still passes status 1 on a later
                    // scan.
                    db.SaveChanges();


                    //Procedemos a enviar la confirmación del ingreso
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "✅El vehiculo y el ingreso fueron registrados correctamente✅" } });


                    //Si la casa esta morosa mandamos advertencia
                    if (Casa.Morosidad == 1)
                    {
                        // Residents are listed so the guard can call them. Only a Morosidad of
                        // exactly 1 reaches here.
                        var Residentes = db.T_Domicilios_Residentes.Where(u => u.Domicilio_ID == Casa.ID).ToList();
                        var Residentes_Texto = "";
                        // The number is both the link target and the visible text, and is encoded
                        // because the message is HTML.
                        foreach (var Residente in Residentes) { Residentes_Texto = Residentes_Texto + "<br>" + WebUtility.HtmlEncode(Residente.Nombre) + "(<a href=\"tel:+" + WebUtility.HtmlEncode(Residente.Celular) + "\">" + WebUtility.HtmlEncode(Residente.Celular) + "</a>)"; }
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "⚠️El domicilio cuenta con morosidad, el residente debera acudir a caseta, puede contactarlo con los siguientes numeros⚠️" + "<br>" + Residentes_Texto } });
                    }



                    //Procedemos enviar el siguiente flujo complementario]
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Le gustaria realizar otro registro de ingreso de otro codigo?" } });

                    //Agregaremos un mensaje a la lista de options que enviaremos a telegram 
                    options.Add(new Return.Entry._List._Options { Value = "Si" });
                    options.Add(new Return.Entry._List._Options { Value = "No" });
                    response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = options } };


                    //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                    response_Api.Answers = Answers;
                    // Status 11 reopens the scanner on Si.
                    response_Api.Parameters = new Return.Options { Status = 11 };

                    //Se genera la respuesta a telegram
                    return Ok(response_Api);
                }


                //Le preguntamos el nombre de la persona
                if (Body.Status == 9)
                {
                    //Guardamos el nombre de la persona en las variables
                    var VariableNombre = db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Nombre" && u.Flow == "Caseta_Registrar_Visita_Peaton" && u.User == Body.Username).FirstOrDefault();

                    // Uses the pedestrian flow key, so this name is separate from the one the
                    // vehicle path saves in status 4.
                    if (VariableNombre == null)
                    {
                        db.T_Variables.Add(new T_Variables { Flow = "Caseta_Registrar_Visita_Peaton", User = Body.Username, Name = "Nombre", Text = Body.Text, Chat = Body.Chatusername });
                    }
                    else
                    {
                        VariableNombre.Text = Body.Text;
                    }

                    // Status 10 reads this name under the same pedestrian key.
                    db.SaveChanges();



                    //Enviaremos la solicitud de la imagen
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Favor de requerir una identificacion y tomar fotografia" } });


                    response_Api.Question = new Return.Entry
                    {
                        File = new Return.Entry._File { Label = "Tomar fotografia", Multiple = false }
                    };

                    //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                    response_Api.Answers = Answers;
                    // Status 10 receives the photo and writes the entry.
                    response_Api.Parameters = new Return.Options { Status = 10 };


                    //Se genera la respuesta a telegram
                    return Ok(response_Api);
                }

                //En esta etapa mandaran la foto de la identificacion
                if (Body.Status == 10)
                {
                    //Obtendremos la ruta en la cual guardaremos temporalmente las fotos de identificaciones
                    var RouteTemp_Photo_Identification = db.T_Parametros.Where(u => u.Parametro == "IDENTIFICATION_PICTURE_LOCATION_TEMP_PATH").FirstOrDefault();

                    // Guardamos la imagen
                    var usuario = NombreSegmento(Body.Username);
                    // Same sanitizing as the vehicle path: last segment of the user name and of
                    // the first uploaded file. The stored name is what status 10 later moves into
                    // the entry folder.
                    var nombreArchivo = NombreSegmento(Body.UploadesFiles[0].FileName);
                    var ruta = RouteTemp_Photo_Identification.Text + "/" + usuario;
                    if (!Path.Exists(ruta))
                    {
                        Directory.CreateDirectory(ruta);
                    }
                    System.IO.File.WriteAllBytes(ruta + "/" + nombreArchivo, Body.UploadesFiles[0].Content);


                    //Guardamos la foto de la identificacion en variables
                    var Variable = db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Foto" && u.Flow == "Caseta_Registrar_Visita_Peaton" && u.User == Body.Username).FirstOrDefault();

                    // Stored under the pedestrian key, matching the Foto read later in this same
                    // step.
                    if (Variable == null)
                    {
                        // The new row is kept in Variable because its Text, the stored file name,
                        // is needed below for the temp path, the entry row and the final file
                        // name.
                        Variable = new T_Variables { Flow = "Caseta_Registrar_Visita_Peaton", User = Body.Username, Name = "Foto", Text = nombreArchivo, Chat = Body.Chatusername };
                        db.T_Variables.Add(Variable);
                    }
                    else
                    {
                        Variable.Text = nombreArchivo;
                    }

                    // Saved before the entry is built. A failure further down leaves the file name
                    // stored for a retry.
                    db.SaveChanges();


                    //Guardamos los datos en la casa, crear el registro de ingreso peaton

                    // Obtenemos todos los datos necesarios para realizar el registro de ingreso
                    //Obtenemos la casa
                    var VariableCasa = db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Casa" && u.Flow == "Caseta_Registrar_Visita_Vehiculo" && u.User == Body.Username).FirstOrDefault();
                    // Casa and Codigo are read under the Caseta_Registrar_Visita_Vehiculo key
                    // because status 1 of this action saved them there. Nombre and Foto for this
                    // pedestrian branch are read under Caseta_Registrar_Visita_Peaton, where
                    // statuses 9 and 10 saved them. If a key string changes on only one side, that
                    // lookup finds no row and the step fails inside the catch.
                    var Casa = db.T_Domicilios.Where(U => U.ID == VariableCasa.Number).FirstOrDefault();
                    //Obtenemos el nombre de la persona
                    var VariableNombre = db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Nombre" && u.Flow == "Caseta_Registrar_Visita_Peaton" && u.User == Body.Username).FirstOrDefault();
                    //Obtenemos el permiso escaneado, que da el tipo de visita
                    var VariableCodigo = db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Name == "Codigo" && u.Flow == "Caseta_Registrar_Visita_Vehiculo" && u.User == Body.Username).FirstOrDefault();
                    // Tipo_ID comes from the permit saved in status 1, read under the vehicle flow
                    // key.
                    var Permiso = db.T_Permisos.Where(u => u.ID == VariableCodigo.Number).FirstOrDefault();
                    //Obtenemos la ruta de la foto de la identificacion
                    var RouteFinal_Photo_Identification = db.T_Parametros.Where(u => u.Parametro == "IDENTIFICATION_PICTURE_LOCATION_FINAL_PATH").FirstOrDefault();
                    // RouteTemp_Photo_Identification and usuario come from the top of this step,
                    // so this temp path is the same one the photo was just written to.
                    var RouteTemp = RouteTemp_Photo_Identification.Text + "/" + usuario + "/" + Variable.Text;


                    //Inserto el regstro de ingrso peaton
                    T_Ingreso_Visitas_Peaton IngresoVisitaPeaton = new T_Ingreso_Visitas_Peaton { Fecha = DateTime.Now, Casa = Casa.ID, Identificacion = Variable.Text, Nombre = VariableNombre.Text, Tipo_ID = Permiso.Tipo_ID };
                    db.T_Ingreso_Visitas_Peaton.Add(IngresoVisitaPeaton);
                    // The entry ID is needed below for the final folder name, so this save must
                    // come first.
                    db.SaveChanges();


                    // Creamos la nueva ruta
                    var RutaNueva = RouteFinal_Photo_Identification.Text + "/" + usuario + "/" + IngresoVisitaPeaton.ID;
                    // Entry IDs from T_Ingreso_Visitas_Peaton and T_Ingreso_Visitas_Vehiculo share
                    // the same <final root>/<user> parent folder. A pedestrian entry and a vehicle
                    // entry with the same ID would use the same folder.
                    if (!Path.Exists(RutaNueva))
                    {
                        Directory.CreateDirectory(RutaNueva);
                    }

                    // La movemos a la ruta correcta
                    System.IO.File.Move(RouteTemp, RutaNueva + "/" + Variable.Text);


                    //Finalizamos el codigo para que no pueda utilizarlo de nuevo
                    Permiso.Uso = 1;
                    // Uso is set only after the entry row is saved and the photo is moved. A
                    // failure in either leaves the permit open for another scan, while any rows
                    // saved before the failure stay.
                    db.SaveChanges();


                    //Procedemos a enviar la confirmación del ingreso
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "✅El ingreso fue registrado correctamente✅" } });


                    //Si la casa esta morosa mandamos advertencia
                    if (Casa.Morosidad == 1)
                    {
                        var Residentes = db.T_Domicilios_Residentes.Where(u => u.Domicilio_ID == Casa.ID).ToList();
                        var Residentes_Texto = "";
                        foreach (var Residente in Residentes) { Residentes_Texto = Residentes_Texto + "<br>" + WebUtility.HtmlEncode(Residente.Nombre) + "(" + WebUtility.HtmlEncode(Residente.Celular) + ")"; }
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "⚠️El domicilio cuenta con morosidad, el residente debera acudir a caseta, puede contactarlo con los siguientes numeros⚠️" + "<br>" + Residentes_Texto } });
                    }



                    //Procedemos enviar el siguiente flujo complementario]
                    Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Le gustaria realizar otro registro de ingreso con codigo?" } });

                    //Agregaremos un mensaje a la lista de options que enviaremos a telegram 
                    options.Add(new Return.Entry._List._Options { Value = "Si" });
                    options.Add(new Return.Entry._List._Options { Value = "No" });
                    response_Api.Question = new Return.Entry { List = new Return.Entry._List { Options = options } };


                    //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                    response_Api.Answers = Answers;
                    // The client must send Si or No with Status 11.
                    response_Api.Parameters = new Return.Options { Status = 11 };

                    //Se genera la respuesta a telegram
                    return Ok(response_Api);
                }


                //En esta etapa la persona elija si le gustaria volver a realizar otro ingreso
                if (Body.Status == 11)
                {
                    // Only the exact text "Si" reopens the scanner.
                    if (Body.Text == "Si")
                    {
                        //Procedemos a enviar nuevamente la cámara para escanear
                        response_Api.Question = new Return.Entry { Scanner = new Return.Entry._Scanner { Placeholder = "Escanear el codigo" } };
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Porfavor escanee el codigo que presente el visitante" } });

                        //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                        response_Api.Answers = Answers;
                        // The scan restarts at status 1, and the Codigo and Casa rows are
                        // overwritten by the next valid scan.
                        response_Api.Parameters = new Return.Options { Status = 1 };

                        //Se genera la respuesta a telegram
                        return Ok(response_Api);
                    }

                    else
                    {
                        //Enviamos mensaje de flujo terminado
                        Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Flujo terminado" } });

                        //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                        response_Api.Parameters = new Return.Options { Status = -1 };
                        response_Api.Answers = Answers;

                        //Se genera la respuesta a telegram
                        return Ok(response_Api);
                    }
                }

                //En caso de llegar aqui significa que el status no coincidio con ninguno de los impuestos en el flujo por lo que se dara por terminado el flujo
                Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Flujo terminado" } });

                //antes de enviar la respuesta a telegram group y preparemos los parametros de respond
                response_Api.Parameters = new Return.Options { Status = -1 };
                response_Api.Answers = Answers;
                return Ok(response_Api);
            }

            catch (Exception ex)
            {
                // Same error handling as the other actions: 200 OK, the exception message, and
                // Status -1. Rows saved earlier in this request stay saved.
                Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Ocurrio un error general en flows " + ex.Message } });
                Answers.Add(new Return.Message { Text = new Return.Message._Text { Text = "Flujo terminado" } });
                response_Api.Parameters = new Return.Options { Status = -1 };
                response_Api.Answers = Answers;
                return Ok(response_Api);
            }
        }
    }
}
