using Fraccionamiento.Models;
using Microsoft.EntityFrameworkCore;

namespace Fraccionamiento.Classes;

/// <summary>
/// Retrievals shared by the list screens.
/// </summary>
public static class Functions
{
    /// <summary>
    /// Every resident with its address, by name; a "General" filter keeps those whose name, phone,
    /// e-mail, type or address contains its value (any case).
    /// </summary>
    public static async Task<List<T_Domicilios_Residentes>> RetrieveList(Message Body)
    {
        using DataDBContext db = new DataDBContext();
        Dictionary<int, T_Domicilios> Domicilios = await db.T_Domicilios.ToDictionaryAsync(u => u.ID);
        List<T_Domicilios_Residentes> Residentes = await db.T_Domicilios_Residentes.OrderBy(u => u.Nombre).ToListAsync();
        foreach (T_Domicilios_Residentes item in Residentes)
        {
            item.Domicilio = Domicilios.TryGetValue(item.Domicilio_ID, out T_Domicilios Domicilio) ? $"Calle {Domicilio.Calle} Casa {Domicilio.Casa}" : "";
        }
        foreach (Message.Filters Filter in Body.Filter?.Where(u => u.Field == "General" && !string.IsNullOrEmpty(u.Value)) ?? [])
        {
            Residentes = Residentes.Where(u => new[] { u.Nombre, u.Celular, u.Correo, u.Tipo, u.Domicilio }
                .Any(Text => Text != null && Text.Contains(Filter.Value, StringComparison.OrdinalIgnoreCase))).ToList();
        }
        return Residentes;
    }
}
