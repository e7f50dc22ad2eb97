/*
 * Plain data record with a non-nullable int ID; Casa, Vehiculo, Fecha and Residente_ID may each be
 * null.
 */
namespace Fraccionamiento.Models;

public class T_Ingreso_Residentes_Vehiculo
{
    public int ID { get; set; }
    public int? Casa { get; set; }
    public int? Vehiculo { get; set; }
    public DateTime? Fecha { get; set; }
    public int? Residente_ID { get; set; }
}
