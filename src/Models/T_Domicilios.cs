namespace Fraccionamiento.Models;

/// <summary>
/// A house: its street (Calle) and number (Casa, text such as "12A"); Morosidad is 0 al corriente,
/// 1 moroso, null not yet updated.
/// </summary>
public class T_Domicilios
{
    public int ID { get; set; }
    public string Calle { get; set; }
    public string Casa { get; set; }
    public int? Morosidad { get; set; }
}
