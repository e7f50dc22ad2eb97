/*
 * Plain data record with an int ID, nullable Tipo_ID, Casa and Fecha, and two string fields that
 * nothing here checks.
 */
namespace Fraccionamiento.Models;

public class T_Ingreso_Visitas_Peaton
{
    public int ID { get; set; }
    public int? Tipo_ID { get; set; }
    public int? Casa { get; set; }
    public DateTime? Fecha { get; set; }
    public string Identificacion { get; set; }
    public string Nombre { get; set; }
}
