/*
 * Accepts a resident's incident report, rebuilds it as an alert with the gatehouse and house
 * numbers appended to its text, pushes it through FireBaseManager, then stores it through
 * FirebaseDBHelper. The stored record carries whether the push succeeded, and any exception along
 * the way becomes a 400 response.
 */
using Fraccionamiento.Classes;
using Fraccionamiento.DB;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using SkiaSharp;
using System.IdentityModel.Tokens.Jwt;
using System.Linq.Expressions;
using System.Net.Mail;
using System.Security.Claims;
using System.Security.Cryptography;

namespace Fraccionamiento.Controllers
{
    public partial class ResidentesController : ControllerBase
    {
        [HttpPost("[action]")]
        public async Task<ActionResult> Reportar_Incidencia([FromBody] Message Body)
        {
            try
            {
                // Each number goes on its own line after the caller's text, e.g. "Numero Caseta
                // :3" then "Numero Casa :12".
                string Detalle = "";
                Detalle+=Environment.NewLine + "Numero Caseta :" + Body.Message_Source.aditionalInfo.numero_Caseta;
                Detalle+=Environment.NewLine + "Numero Casa :" + Body.Message_Source.aditionalInfo.numero_Casa;
                // Only the title, text and three numbers are copied from the request; Clase is
                // forced to "MessageAlert" and expediteTime is the server's local time.
                Message FinalMessage_MessageAlert = new()
                {
                    Message_Source = new()
                    {
                        expediteTime = DateTime.Now,
                        Message = Body.Message_Source.Message + Detalle,
                        Message_Tittle = Body.Message_Source.Message_Tittle,
                        aditionalInfo = new()
                        {
                            Clase="MessageAlert",
                            numero_Caseta=Body.Message_Source.aditionalInfo.numero_Caseta,
                            numero_Casa=Body.Message_Source.aditionalInfo.numero_Casa,
                            numerocondominio=Body.Message_Source.aditionalInfo.numerocondominio
                        }
                    },
                };
                

                // A fixed prefix plus a new GUID in "N" format (32 hex digits, no hyphens) gives
                // each alert its own collapse key.
                FinalMessage_MessageAlert.Message_CollapseKey = $"202301165C0802E7-1F9F-4605-9C6E-A996DEABD794{Guid.NewGuid().ToString("N")}";
                FinalMessage_MessageAlert.Message_Sended = false;
                var OperationResponse_MessageAlert = await FireBaseManager.SendAsync_Message(FinalMessage_MessageAlert);
                if (OperationResponse_MessageAlert.Success)
                    FinalMessage_MessageAlert.Message_Sended = true;
                else
                    FinalMessage_MessageAlert.Message_Sended = false;

                // A positive Id selects an update; otherwise the alert is posted as a new record.
                if (FinalMessage_MessageAlert.Id > 0)
                    FirebaseDBHelper.AsyncUpdateMessage(FinalMessage_MessageAlert);
                else
                    FirebaseDBHelper.AsyncPostMessage(FinalMessage_MessageAlert);

                // Ok is returned even when the push failed; that outcome lives only in
                // Message_Sended.
                return Ok();

            }
            catch (Exception exp)
            {
                // A missing Message_Source or aditionalInfo throws a null reference and ends up
                // here as its message text.
                return BadRequest(exp.Message);
            }
        }

    }
}
