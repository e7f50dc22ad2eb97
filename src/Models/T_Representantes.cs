/*
 * Minimal data record pairing an int ID with two strings, Calle and Usuario.
 */
namespace Fraccionamiento.Models;

public class T_Representantes
{
    public int ID { get; set; }
    public string Calle { get; set; }
    public string Usuario { get; set; }
}
