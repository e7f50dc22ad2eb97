/*
 * Same fields as T_Permisos except Uso; both dates stay nullable, and this class checks nothing
 * about their order.
 */
namespace Fraccionamiento.Models;

public class T_Permisos_Temporales
{
    public int ID { get; set; }
    public int? Tipo_ID { get; set; }
    public DateTime? Fecha_Inicio { get; set; }
    public DateTime? Fecha_Final { get; set; }
    public string Comentarios { get; set; }
    public int? Casa_ID { get; set; }
    public string Nombre { get; set; }
}
