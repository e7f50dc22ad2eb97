namespace Fraccionamiento.Models;

/// <summary>
/// A category of the community directory, shown with its emoji.
/// </summary>
public class T_Directorio_Categorias
{
    public int ID { get; set; }
    public string Nombre { get; set; }
    public string Emoji { get; set; }
}
