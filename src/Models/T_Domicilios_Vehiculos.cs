namespace Fraccionamiento.Models;

/// <summary>
/// A vehicle registered at a house; Tipo is Automovil or Motocicleta.
/// </summary>
public class T_Domicilios_Vehiculos
{
    public int ID { get; set; }
    public int? Domicilio_ID { get; set; }
    public string Modelo { get; set; }
    public string Color { get; set; }
    public string Placas { get; set; }
    public string Tipo { get; set; }
}
