/*
 * Same string fields as T_Vehiculos, except that a string Tipo takes the place of the nullable
 * Casa_ID.
 */
namespace Fraccionamiento.Models;

public class T_Vehiculos_Visita
{
    public int ID { get; set; }
    public string Modelo { get; set; }
    public string Placas { get; set; }
    public string Color { get; set; }
    public string Comentarios { get; set; }
    public string Tipo { get; set; }
}
