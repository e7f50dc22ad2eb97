/*
 * Same fields as T_Ingreso_Visitas_Peaton plus a nullable Vehiculo; all are auto-properties
 * without logic, and only ID is a non-nullable value type.
 */
namespace Fraccionamiento.Models;

public class T_Ingreso_Visitas_Vehiculo
{
    public int ID { get; set; }
    public int? Casa { get; set; }
    public int? Vehiculo { get; set; }
    public int? Tipo_ID { get; set; }
    public DateTime? Fecha { get; set; }
    public string Identificacion { get; set; }
    public string Nombre { get; set; }
}
