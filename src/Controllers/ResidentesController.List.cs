/*
 * Builds the resident picker list for a client screen. A comma-separated set of home IDs can
 * arrive in the request filters. The method first reads those IDs and rewrites the matching
 * filters in the request body. It then retrieves residents through Functions.RetrieveList and
 * turns each one into an option carrying its ID, name and home/type subtext. The reply is JSON
 * with a checkbox list and navigation data that opens "/residentes/index". The filter rewrite must
 * run before retrieval, because RetrieveList receives the same mutated Body.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Mvc;
using Microsoft.IdentityModel.Tokens;
using QRCoder;
using SkiaSharp;
using System.ComponentModel.DataAnnotations;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Fraccionamiento.Models;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Fraccionamiento.Classes;
using System.Net.Mail;

namespace Fraccionamiento.Controllers
{
    public partial class ResidentesController : ControllerBase
    {
        [HttpPost("[action]")]
        public async Task<ActionResult> List([FromBody] Message Body)
        {
            Return Return = new Return();
            List<Return.Message> Messages = new List<Return.Message>();
            List<Return.Entry._List._Options> Options = new List<Return.Entry._List._Options>();
            List<int> GLDomicilios = new List<int>();

            if (Body.Filter != null)
            {
                foreach (Message.Filters Element in Body.Filter)
                {
                    if (Element.Field == "GeneralListDomicilios")
                    {
                        // Non-numeric pieces are dropped, so "3,5,x,7" yields [3, 5, 7] and an
                        // empty value yields an empty list. A later filter with this field
                        // replaces the list rather than adding to it.
                        GLDomicilios = Element.Value.Split(",").Where(item => int.TryParse(item, out _)).Select(item => int.Parse(item)).ToList();
                    }

                    // Filters are visited in array order. A "General" filter is renamed only if
                    // the home-ID filter came earlier, since the list is still empty before then.
                    if (GLDomicilios.Count > 0 && Element.Field == "General")
                    {
                        Element.Field = "GeneralListDomicilios";
                    }
                }
            }

            // The body passed here carries the renamed filter fields from the loop above.
            Task<List<T_Domicilios_Residentes>> ListTask = Functions.RetrieveList(Body);

            // Blocks until retrieval finishes, so Result below returns the list without waiting
            // further.
            ListTask.Wait();

            List<T_Domicilios_Residentes> Residentes = ListTask.Result;

            // With no home list, every retrieved resident becomes an option. Otherwise only
            // residents whose Domicilio_ID is in the list are kept, in retrieval order.
            if (GLDomicilios.Count == 0)
            {
                if (Body.Session.URIEndpoint == "residentes/index" || Body.Session.URIEndpoint == "")
                {
                    foreach (T_Domicilios_Residentes item in Residentes)
                    {
                        // For a resident with Domicilio "A-12" and Tipo "T", SubText becomes
                        // "A-12<br /><i ...house icon...></i> T". The client renders it as two
                        // lines.
                        Options.Add(new Return.Entry._List._Options
                        {
                            Value = item.ID.ToString(),
                            Text = item.Nombre,
                            Icon = "private/img/user_portrait_72009-512.png",
                            SubText = item.Domicilio + "<br />" +
                                      "<i class=\"fa-solid fa-house-chimney-user\"></i> " + item.Tipo
                        });
                    }
                }
                else
                {
                    foreach (T_Domicilios_Residentes item in Residentes)
                    {
                        Options.Add(new Return.Entry._List._Options
                        {
                            Value = item.ID.ToString(),
                            Text = item.Nombre,
                            Icon = "private/img/user_portrait_72009-512.png",
                            SubText = item.Domicilio + "<br /><i class=\"fa-solid fa-house-chimney-user\"></i> " + item.Tipo
                        });
                    }
                }
            }
            else
            {
                // The filtering here runs after retrieval, on whatever rows RetrieveList returned.
                List<T_Domicilios_Residentes> ResidentesLista = new List<T_Domicilios_Residentes>();

                foreach (T_Domicilios_Residentes item in Residentes)
                {
                    // Contains is a linear scan of the ID list for each resident. Repeated IDs in
                    // the list change nothing.
                    if (!GLDomicilios.Contains(item.Domicilio_ID))
                    {
                        continue;
                    }

                    ResidentesLista.Add(item);
                }

                foreach (T_Domicilios_Residentes item in ResidentesLista)
                {
                    Options.Add(new Return.Entry._List._Options
                    {
                        Value = item.ID.ToString(),
                        Text = item.Nombre,
                        Icon = "private/img/user_portrait_72009-512.png",
                        SubText = item.Domicilio + "<br /><i class=\"fa-solid fa-house-chimney-user\"></i> " + item.Tipo
                    });
                }
            }

            // Checkbox on header and footer lets the selection screen pick multiple residents;
            // Value carries the resident ID as the selected key.
            dynamic Entry = new
            {
                _List = new
                {
                    Header = new
                    {
                        Checkbox = true
                    },
                    Content = new
                    {
                        Options
                    },
                    Footer = new
                    {
                        Checkbox = true
                    }
                }
            };

            // Messages is never filled in this method, so the client always receives an empty
            // array there. Keys is an empty object.
            return new JsonResult(new
            {
                Return,
                Entry,
                Menu = true,
                Action = "Open",
                Data = new
                {
                    URIContext = "/residentes/index",
                    Messages,
                    Keys = new { }
                }
            });
        }
    }
}
