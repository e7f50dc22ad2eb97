/*
 * Horario_Inicio, Horario_Fin and Dias are stored as plain strings, and this class does no parsing
 * or range checking of them.
 */
namespace Fraccionamiento.Models;

public class T_Tipos_Visitas
{
    public int ID { get; set; }
    public string Nombre { get; set; }
    public string Horario_Inicio { get; set; }
    public string Horario_Fin { get; set; }
    public string Dias { get; set; }
    public int? Permiso { get; set; }
    public string Emoji { get; set; }
}
