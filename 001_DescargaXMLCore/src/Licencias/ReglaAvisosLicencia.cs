using Pelterio.Licencias.Cliente.Estado;

namespace DescargaXML.Core.Licencias;

/// <summary>
/// Decide qué avisos de licencia corresponden según el estado actual.
///
/// <para>Claves:</para>
/// <list type="bullet">
///   <item><code>30</code>: la licencia vigente vence en 30 días o menos.</item>
///   <item><code>7</code>: la licencia vigente vence en 7 días o menos.</item>
///   <item><code>G</code>: la licencia está en periodo de gracia.</item>
///   <item><code>B</code>: la licencia está en gracia y le queda un día o
///         menos antes del bloqueo.</item>
/// </list>
/// Sin datos de licencia no hay avisos. Una licencia permanente tampoco
/// genera avisos.
/// </summary>
public static class ReglaAvisosLicencia
{
    public const string Treinta = "30";
    public const string Siete = "7";
    public const string Gracia = "G";
    public const string DiaAnterior = "B";

    public static IReadOnlyList<string> Elegibles(EstadoLicenciaActual e, DateTimeOffset ahora)
    {
        var claves = new List<string>();
        if (e.Datos is null) return claves;

        // Grace with Motivo Ninguno produces no notice.
        if (e.Estado == EstadoLicencia.EnGracia && e.Motivo != MotivoLicencia.Ninguno)
        {
            // B solo con un día o menos: sin DiasRestantes no se agrega.
            if (e.DiasRestantes is { } dias && dias <= 1)
                claves.Add(DiaAnterior);
            claves.Add(Gracia);
        }
        else if (e.Estado == EstadoLicencia.Vigente)
        {
            // Checked before any date math: a permanent licence never gets notices.
            if (e.Datos.Permanente) return claves;

            // With 5 days left this gives ["7", "30"]; with 20 days, only ["30"]. An expiry
            // already past still gives both.
            var falta = e.Datos.VenceEl - ahora;
            if (falta <= TimeSpan.FromDays(7)) claves.Add(Siete);
            if (falta <= TimeSpan.FromDays(30)) claves.Add(Treinta);
        }

        return claves;
    }
}
