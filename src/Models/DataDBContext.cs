using Microsoft.EntityFrameworkCore;

namespace Fraccionamiento.Models;

/// <summary>
/// The database of the community: one set per table. Injected into the controllers, or made with
/// new, in which case it reads ConnectionStrings:DataDB from appsettings.json itself.
/// </summary>
public class DataDBContext : DbContext
{
    public DataDBContext(DbContextOptions<DataDBContext> options) : base(options) { }

    public DataDBContext() { }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        if (!optionsBuilder.IsConfigured)
        {
            optionsBuilder.UseNpgsql(ConnectionString);
        }
    }

    /// <summary>
    /// ConnectionStrings:DataDB, from appsettings.json and the environment, as the start reads it.
    /// </summary>
    public static string ConnectionString => new ConfigurationBuilder()
        .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), optional: true)
        .AddEnvironmentVariables()
        .Build().GetConnectionString("DataDB");

    public DbSet<T_Directorio> T_Directorio { get; set; }
    public DbSet<T_Directorio_Categorias> T_Directorio_Categorias { get; set; }
    public DbSet<T_Domicilios> T_Domicilios { get; set; }
    public DbSet<T_Domicilios_Residentes> T_Domicilios_Residentes { get; set; }
    public DbSet<T_Domicilios_Vehiculos> T_Domicilios_Vehiculos { get; set; }
    public DbSet<T_Ingreso_Residentes_Peaton> T_Ingreso_Residentes_Peaton { get; set; }
    public DbSet<T_Ingreso_Residentes_Vehiculo> T_Ingreso_Residentes_Vehiculo { get; set; }
    public DbSet<T_Ingreso_Visitas_Peaton> T_Ingreso_Visitas_Peaton { get; set; }
    public DbSet<T_Ingreso_Visitas_Vehiculo> T_Ingreso_Visitas_Vehiculo { get; set; }
    public DbSet<T_Parametros> T_Parametros { get; set; }
    public DbSet<T_Permisos> T_Permisos { get; set; }
    public DbSet<T_Permisos_Temporales> T_Permisos_Temporales { get; set; }
    public DbSet<T_Representantes> T_Representantes { get; set; }
    public DbSet<T_Tipos_Visitas> T_Tipos_Visitas { get; set; }
    public DbSet<T_Variables> T_Variables { get; set; }
    public DbSet<T_Vehiculos_Visita> T_Vehiculos_Visita { get; set; }
}
