/*
 * Data record holding Flow, Chat, Name and User strings with three value fields; unlike
 * T_Parametros, Number here is an int rather than a decimal.
 */
namespace Fraccionamiento.Models;

public class T_Variables
{
    public int ID { get; set; }
    public string Flow { get; set; }
    public string Chat { get; set; }
    public string Name { get; set; }
    public string Text { get; set; }
    public int? Number { get; set; }
    public string User { get; set; }
    public Byte[] Generic { get; set; }
}
