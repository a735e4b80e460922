using DescargaXML.Core.Dominio;
using DescargaXML.Core.Pendientes;

namespace DescargaXML.Core.Avisos;

/// <summary>Modelos del aviso por correo (M7.4). Datos del envío en seco y, después, para el envío
/// real (M7.5). Sin estado propio: se calcula del catálogo.</summary>

public sealed record ResumenAvisos(
    int UsuarioId,
    string Nombre,
    string Correo,
    RolUsuario Rol,
    TipoEnvioAviso Tipo,
    DateOnly Hoy,
    FrecuenciaAvisos Frecuencia,
    bool Baja,
    bool Media,
    int Vencidos,
    int VencenHoy,
    int Proximos,
    int Nuevos,
    int ClientesPropios,
    IReadOnlyList<SeccionAviso> Secciones,
    // Métricas manager-only y propias del personal (M7.7.2); el cálculo vive en el resolvedor M7.6,
    // solo viajan en el resumen.
    int ClientesSinResponsable,
    int PendientesSinResponsable,
    string NombreEquipo,
    int PersonasEquipo)
{
    /// <summary>Pendientes por cuenta destacada justo antes de la tabla, solo en el AVISO DIARIO
    /// (Media y vencidos + vence HOY). El resto de los digests no lo llena (lista vacía).</summary>
    public IReadOnlyList<AvisoInstalacion> Instalacion { get; init; } = Array.Empty<AvisoInstalacion>();

    /// <summary>True cuando la ventana no trae nada para reportar (no se envía aviso).</summary>
    public bool Vacio => Secciones.All(s => s.Total == 0) && Instalacion.Count == 0;

    /// <summary>Conteo de la sección "equipo" (la del manager); cero si no existe.</summary>
    public int TotalEquipo => Secciones.FirstOrDefault(s => s.Clave == "equipo")?.Total ?? 0;

    /// <summary>Conteo de la sección "sin" (sin responsable); cero si no existe.</summary>
    public int TotalSinResponsable => Secciones.FirstOrDefault(s => s.Clave == "sin")?.Total ?? 0;

    /// <summary>Señal propia del DIARIO del admin/manager: clientes alta-severidad sin responsable (M7.7.2).</summary>
    public int AltosSinResponsable { get; init; }

    /// <summary>Señal propia del DIARIO del admin/manager: pendientes vencidos del equipo (M7.7.2).</summary>
    public int EquipoVencidos { get; init; }

    /// <summary>Cierre personal multi-cuenta: los DISTINTOS pendientes destacados (no se inflan con pendientes
    /// homónimos de varias cuentas); cero si no hay cierre personal (lo calcula el resolvedor, pasa 6.4.3).</summary>
    public int PendientesDistintos { get; init; }
}
