/*
 * Runs a multi-step chat dialogue that removes a street representative from T_Representantes.
 * Body.Status picks the step, and each reply sets Parameters.Status to the step the next request
 * should carry. Step 0 lists streets, step 1 stores the chosen street and lists its users, step 2
 * stores the chosen user and asks for confirmation, step 3 deletes on "Si", and step 4 restarts or
 * ends with -1. Choices survive between requests as T_Variables rows keyed by chat, user, flow
 * "Eliminar_Representante" and name, so steps 2 and 3 read what earlier steps saved.
 */
using Fraccionamiento.Classes;
using Fraccionamiento.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Fraccionamiento.Controllers
{
  public partial class AdministracionController: ControllerBase
  {

	[HttpPost("[action]")]
    public async Task<ActionResult> EliminarRepresentante([FromBody] Classes.Message Body)
    {
      // Every branch fills this response, and all of them, including errors, return it with HTTP
      // 200; the client tells outcomes apart by Parameters.Status.
      var Response_Api = new Return();
      List<Return.Message> Answers = new List<Return.Message>();
      // Shared option list that the street or user choices are added to before being attached to
      // the question.
      List<Return.Entry._List._Options> Options = new List<Return.Entry._List._Options>();
      try
      {
        if (Body.Status == 0)
        {
          // Streets are deduplicated and string-sorted in the database, then reordered in memory.
          var calles = await db.T_Representantes.Select(u => u.Calle).Distinct().OrderBy(u => u).ToListAsync();
          // Street names that parse as int come first in numeric order; the rest keep the database
          // order. Example: distinct "10","2","B","A" sorts as "10","2","A","B" in the database,
          // then becomes "2","10","A","B". A value too large for int, or null, fails TryParse and
          // lands in the non-numeric group.
          var numberItems = calles.Where(item => int.TryParse(item, out _)).OrderBy(item => int.Parse(item)).ToList();
          var nonNumberItems = calles.Where(item => !int.TryParse(item, out _)).ToList();
          var sortedItems = numberItems.Concat(nonNumberItems).ToList();

          foreach (var calle in sortedItems)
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
          Answers.Add(new Return.Message() {Text = new Return.Message._Text(){Text = $"Selecciona la calle"} });
          Response_Api.Answers = Answers;
          // Status 1 tells the client to send the chosen street to the next step.
          Response_Api.Parameters = new Return.Options()
          {
            Status = 1
          };

          return Ok(Response_Api);
        }
        else if (Body.Status == 1)
        {
          // Looks up the saved street for this chat, user and flow, then inserts it or overwrites
          // it, so repeating the flow reuses one row instead of adding duplicates.
          var Calle = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Eliminar_Representante" && u.Name == "Calle" && u.User == Body.Username).FirstOrDefaultAsync();
          if (Calle == null)
          {
            Calle = new T_Variables()
            {
              Chat = Body.Chatusername,
              Flow = "Eliminar_Representante",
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

          // Saved before listing users because steps 2 and 3 read the street back from this row.
          await db.SaveChangesAsync();

          // Exact match on the submitted text; if it names no street, the list comes back empty
          // but the flow still moves to step 2.
          var representantes = await db.T_Representantes.Where(u => u.Calle == Body.Text).ToListAsync();
          foreach (var representante in representantes)
          {
            Options.Add(new Return.Entry._List._Options()
            {
              Value = representante.Usuario
            });
          }

          Response_Api.Question = new Return.Entry()
          {
            List = new Return.Entry._List()
            {
              Options = Options
            }
          };
          Answers.Add(new Return.Message() { Text = new Return.Message._Text() { Text = $"Estos son los usuario actualmente asignados, seleccione el que busca eliminar" } });
          Response_Api.Answers = Answers;
          // Status 2 routes the chosen user to the confirmation step.
          Response_Api.Parameters = new Return.Options()
          {
            Status = 2
          };

          return Ok(Response_Api);
        }
        else if (Body.Status == 2)
        {
          // Reads the street stored in step 1 to scope the user lookup.
          var Calle = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Eliminar_Representante" && u.Name == "Calle" && u.User == Body.Username).FirstOrDefaultAsync();
          var Representante = await db.T_Representantes.Where(u => u.Calle == Calle.Text && u.Usuario == Body.Text).FirstOrDefaultAsync();
          // An unknown user repeats step 2 with only a warning and no option list, so the client
          // must resend a valid user.
          if (Representante == null)
          {
            Answers.Add(new Return.Message() { Text = new Return.Message._Text() { Text = "⚠️No se encontro el usuario, selecciona el usuario" } });
            Response_Api.Answers = Answers;
            Response_Api.Parameters = new Return.Options() { Status = 2 };
            return Ok(Response_Api);
          }

          // Same insert-or-update pattern as the street, storing the chosen user for the deletion
          // in step 3.
          var variable = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Eliminar_Representante" && u.Name == "Representante" && u.User == Body.Username).FirstOrDefaultAsync();
          if (variable == null)
          {
            variable = new T_Variables()
            {
              Chat = Body.Chatusername,
              Flow = "Eliminar_Representante",
              Name = "Representante",
              User = Body.Username,
              Text = Body.Text
            };
            db.T_Variables.Add(variable);
          }
          else
          {
            variable.Text = Body.Text;
          }

          await db.SaveChangesAsync();

          // Offers a fixed "Si"/"No" choice; step 3 compares the reply against "Si" exactly.
          Response_Api.Question = new Return.Entry()
          {
            List = new Return.Entry._List()
            {
              Options = new List<Return.Entry._List._Options>() {
                new Return.Entry._List._Options()
                {
                  Value = $"Si"
                },
              new Return.Entry._List._Options()
                {
                  Value = $"No"
              } }
            }
          };
          // Both values come from user input, so they are HTML-encoded before being embedded in
          // the prompt.
          Answers.Add(new Return.Message() { Text = new Return.Message._Text() { Text = $"⚠️Esta seguro de eliminar el usuario {System.Net.WebUtility.HtmlEncode(Body.Text)} de la calle {System.Net.WebUtility.HtmlEncode(Calle.Text)}?" } });
          Response_Api.Answers = Answers;
          Response_Api.Parameters = new Return.Options()
          {
            Status = 3
          };

          return Ok(Response_Api);
        }
        else if (Body.Status == 3)
        {
          // Only the exact text "Si" deletes; any other reply falls through to the cancellation
          // branch below.
          if (Body.Text == "Si")
          {
            var Calle = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Eliminar_Representante" && u.Name == "Calle" && u.User == Body.Username).FirstOrDefaultAsync();
            var RepresentanteVariable = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Eliminar_Representante" && u.Name == "Representante" && u.User == Body.Username).FirstOrDefaultAsync();
            // The representative is looked up again from both stored variables rather than from
            // Body.Text, which here holds only the confirmation answer.
            var Representante = await db.T_Representantes.Where(u => u.Calle == Calle.Text && u.Usuario == RepresentanteVariable.Text).FirstOrDefaultAsync();

            // Remove only marks the entity; nothing is deleted until SaveChangesAsync runs.
            db.T_Representantes.Remove(Representante);
            await db.SaveChangesAsync();

            Response_Api.Question = new Return.Entry()
            {
              List = new Return.Entry._List()
              {
                Options = new List<Return.Entry._List._Options>() { new Return.Entry._List._Options()
                {
                  Value = $"Si"
                },
              new Return.Entry._List._Options()
                {
                  Value = $"No"
                  } }
              }
          };
          Answers.Add(new Return.Message() { Text = new Return.Message._Text() { Text = $"✅El usuario fue eliminado exitosamente✅, te gustaria eliminar otro usuario?" } });
          Response_Api.Answers = Answers;
          // Status 4 sends the "delete another?" answer to the restart step.
          Response_Api.Parameters = new Return.Options()
          {
            Status = 4
          };

          return Ok(Response_Api);
        }
            // Reached for any answer other than "Si"; nothing is removed, and the same restart
            // question is asked.
            Response_Api.Question = new Return.Entry()
            {
              List = new Return.Entry._List()
              {
                Options = new List<Return.Entry._List._Options>() { new Return.Entry._List._Options()
                {
                  Value = $"Si"
                },
              new Return.Entry._List._Options()
                {
                  Value = $"No"
                  } }
              }
            };
            Answers.Add(new Return.Message() { Text = new Return.Message._Text() { Text = $"🤨De acuerdo, no se eliminara el usuario, te gustaria eliminar otro usuario?" } });
          Response_Api.Answers = Answers;
          Response_Api.Parameters = new Return.Options()
          {
            Status = 4
          };

          return Ok(Response_Api);

        }
        else if (Body.Status == 4)
        {
          if (Body.Text == "Si")
          {
            // Same street listing and numeric-first ordering as step 0, so "Si" restarts the flow
            // at street selection with status 1.
            var calles = await db.T_Representantes.Select(u => u.Calle).Distinct().OrderBy(u => u).ToListAsync();
            var numberItems = calles.Where(item => int.TryParse(item, out _)).OrderBy(item => int.Parse(item)).ToList();
            var nonNumberItems = calles.Where(item => !int.TryParse(item, out _)).ToList();
            var sortedItems = numberItems.Concat(nonNumberItems).ToList();

            foreach (var calle in sortedItems)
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
            Answers.Add(new Return.Message() { Text = new Return.Message._Text() { Text = $"Selecciona la calle" } });
            Response_Api.Answers = Answers;
            Response_Api.Parameters = new Return.Options()
            {
              Status = 1
            };

            return Ok(Response_Api);
          }
            // Any answer other than "Si" ends the flow.
            Answers.Add(new Return.Message() { Text = new Return.Message._Text() { Text = $"Flujo terminado" } });
          // Status -1 marks the flow as finished for the client.
          Response_Api.Parameters = new Return.Options()
          {
            Status = -1
          };
          Response_Api.Answers = Answers;

          return Ok(Response_Api);
        }
        // A status outside 0–4 ends the flow without touching the database.
        Answers.Add(new Return.Message() { Text = new Return.Message._Text() { Text = $"Flujo terminado" } });
        Response_Api.Parameters = new Return.Options()
        {
          Status = -1
        };
        Response_Api.Answers = Answers;

        return Ok(Response_Api);
      }
      catch (Exception e)
      {
        // The exception text is sent to the chat and the flow is closed with status -1; changes
        // saved in earlier steps stay in place.
        Answers.Add(new Return.Message() { Text = new Return.Message._Text() { Text = $"Ocurrio un error en el flujo {e.Message}" } });
        Answers.Add(new Return.Message() { Text = new Return.Message._Text() { Text = $"Flujo terminado" } });
        Response_Api.Parameters = new Return.Options()
        {
          Status = -1
        };
        Response_Api.Answers = Answers;

        return Ok(Response_Api);
      }
    }
  }
}
