namespace Fraccionamiento.Classes;

/// <summary>
/// The credentials posted to Login/Authenticate.
/// </summary>
public class Authenticate
{
    public string Username { get; set; }
    public string Password { get; set; }
}
