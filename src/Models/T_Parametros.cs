/*
 * Data record holding a Parametro string beside three value fields: Text, a nullable decimal
 * Number and a byte array Generic.
 */
namespace Fraccionamiento.Models;

public class T_Parametros
{
    public int ID { get; set; }
    public string Parametro { get; set; }
    public string Text { get; set; }
    public decimal? Number { get; set; }
    public Byte[] Generic { get; set; }
}
