/*
 * Entity for an application user: login, contact data, role and team, second factor, lockout
 * counters, alert preferences and menu layout. NombreParaMostrar builds the display name through
 * the static Mostrar.
 */
namespace DescargaXML.Core.Dominio;

public class Usuario
{
    public int Id { get; set; }
    public string NombreUsuario { get; set; } = "";
    public string PasswordHash { get; set; } = "";

    public string? Nombre { get; set; }
    public string? Apellidos { get; set; }
    public string? Puesto { get; set; }
    public string? Correo { get; set; }
    public string? Telefono { get; set; }
    public string? TelefonoE164 { get; set; }

    public RolUsuario Rol { get; set; }
    public bool Activo { get; set; }
    public bool Protegido { get; set; }

    public int? EquipoId { get; set; }
    public Equipo? Equipo { get; set; }

    public int? EmpresaPredeterminadaId { get; set; }
    public Empresa? EmpresaPredeterminada { get; set; }

    public bool SegundoFactorActivo { get; set; }
    public bool ExigirSegundoFactor { get; set; }
    public string? SecretoTotp { get; set; }
    public long? UltimoPasoTotp { get; set; }

    public int IntentosFallidos { get; set; }
    public DateTime? BloqueadoHastaUtc { get; set; }

    public bool PuedeConectarIa { get; set; }

    /// <summary>
    /// New users default to daily alerts.
    /// </summary>
    public FrecuenciaAvisos FrecuenciaAvisos { get; set; } = FrecuenciaAvisos.Diario;
    public bool AvisosBaja { get; set; }
    public bool AvisosMedia { get; set; }
    public DateTime? UltimoResumenUtc { get; set; }
    public DateTime? AvisosVistosUtc { get; set; }

    public PosicionMenu PosicionMenu { get; set; }
    public bool MenuEncogido { get; set; }
    public bool FiltrosOcultos { get; set; }

    public byte[]? RowVersion { get; set; }

    public string NombreParaMostrar => Mostrar(NombreUsuario, Nombre, Apellidos);

    public static string Mostrar(string nombreUsuario, string? nombre, string? apellidos)
    {
        // Null parts interpolate as empty text and the result is trimmed: nombre " N " with null
        // apellidos gives "N", and both null give "", which falls back to nombreUsuario.
        var completo = $"{nombre?.Trim()} {apellidos?.Trim()}".Trim();
        return completo.Length > 0 ? completo : nombreUsuario;
    }
}
