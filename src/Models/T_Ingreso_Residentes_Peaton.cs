namespace Fraccionamiento.Models;

/// <summary>
/// One entry of a resident on foot.
/// </summary>
public class T_Ingreso_Residentes_Peaton
{
    public int ID { get; set; }
    public int? Casa { get; set; }
    public DateTime? Fecha { get; set; }
    public int? Residente { get; set; }
}
