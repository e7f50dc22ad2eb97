namespace Fraccionamiento.Models;

/// <summary>
/// A contact of the community directory, in one category; Domicilios tells whether it delivers.
/// </summary>
public class T_Directorio
{
    public int ID { get; set; }
    public int? Categoria_Id { get; set; }
    public string Nombre { get; set; }
    public string Numero { get; set; }
    public string Whatsapp { get; set; }
    public string Horario { get; set; }
    public string Domicilio { get; set; }
    public string Domicilios { get; set; }
}
