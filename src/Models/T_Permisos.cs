/*
 * Data record tying Tipo_ID and Casa_ID to a nullable Fecha_Inicio and Fecha_Final, plus Uso,
 * Comentarios and Nombre; nothing here relates the two dates.
 */
namespace Fraccionamiento.Models;

public class T_Permisos
{
    public int ID { get; set; }
    public int? Tipo_ID { get; set; }
    public DateTime? Fecha_Inicio { get; set; }
    public DateTime? Fecha_Final { get; set; }
    public string Comentarios { get; set; }
    public int? Uso { get; set; }
    public int? Casa_ID { get; set; }
    public string Nombre { get; set; }
}
