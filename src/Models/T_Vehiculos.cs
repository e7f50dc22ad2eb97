/*
 * Data record with Modelo, Placas, Color and Comentarios strings and a nullable Casa_ID, all
 * unchecked.
 */
namespace Fraccionamiento.Models;

public class T_Vehiculos
{
    public int ID { get; set; }
    public string Modelo { get; set; }
    public string Placas { get; set; }
    public string Color { get; set; }
    public string Comentarios { get; set; }
    public int? Casa_ID { get; set; }
}
