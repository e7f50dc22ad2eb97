using System.ComponentModel.DataAnnotations.Schema;

namespace Fraccionamiento.Models;

/// <summary>
/// A resident of a house; Correo is the resident's login user.
/// </summary>
public class T_Domicilios_Residentes
{
    public int ID { get; set; }
    public int Domicilio_ID { get; set; }
    public string Nombre { get; set; }
    public string Celular { get; set; }
    public string Correo { get; set; }
    public string Tipo { get; set; }

    /// <summary>
    /// The house's street and number as text; no column holds it (Functions.RetrieveList fills it).
    /// </summary>
    [NotMapped]
    public string Domicilio { get; set; }
}
