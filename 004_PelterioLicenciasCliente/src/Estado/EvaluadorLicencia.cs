using Pelterio.Licencias.Cliente.Contrato;
using Pelterio.Licencias.Cliente.Firma;

namespace Pelterio.Licencias.Cliente.Estado;

/// <summary>
/// Decide el estado de la instalación a partir de los datos firmados, el registro, la huella
/// actual y el estado persistido. Función pura: no toca disco ni reloj del sistema.
/// </summary>
public sealed class EvaluadorLicencia
{
    private readonly VerificadorLicencias _verificador;

    public EvaluadorLicencia(VerificadorLicencias verificador) => _verificador = verificador;

    /// <summary>
    /// Checks run in a fixed order: server rejection, missing time reference, signed exemption,
    /// trial without a licence, signature, fingerprint, then expiry and the company limit. Every
    /// outcome carries the updated persisted state for the caller to store.
    /// </summary>
    public EvaluacionLicencia Evaluar(
        SobreLicencia? sobre,
        SobreRegistro? registro,
        string huellaActual,
        int empresasActivas,
        TimeSpan transcurrido,
        EstadoPersistido persistido)
    {
        // El registro se verifica primero: da la referencia del tiempo y, lo más importante, si
        // la huella guardada coincide con la del equipo actual.
        DatosRegistro? datosRegistro = _verificador.VerificarRegistro(registro).Datos is { } dr
                                       && MismaHuella(dr.Huella, huellaActual) ? dr : null;

        // The licence is verified only when one is present, so a null result means no licence was
        // supplied.
        ResultadoVerificacion? resultadoLicencia = sobre is null ? null : _verificador.Verificar(sobre);
        DatosLicencia? datosLicencia = resultadoLicencia is { EsValida: true, Datos: { } dl } &&
                                       MismaHuella(dl.Huella, huellaActual) ? dl : null;

        // Tiempo: máximo entre los instantes firmados y el reloj local visto antes. Así el avance
        // del reloj de Windows nunca compra minutos extra de funcionamiento ni de gracia.
        DateTimeOffset? firmada = Max(datosLicencia?.EmitidaEl, datosRegistro?.EmitidoEl);
        DateTimeOffset? referencia;
        TimeSpan funcionamiento;
        // A signed instant replaces the stored reference only when it is newer, and the counted
        // running time then restarts at zero.
        if (firmada is { } fuente && (persistido.ReferenciaFirmadaUtc is not { } anterior || fuente > anterior))
        {
            referencia = fuente;
            funcionamiento = TimeSpan.Zero;
        }
        else
        {
            referencia = persistido.ReferenciaFirmadaUtc;
            // Negative elapsed time is dropped, so setting the clock back never subtracts time.
            // Example: 3 h stored plus 2 h elapsed puts now at reference + 5 h.
            funcionamiento = persistido.FuncionamientoDesdeReferencia + (transcurrido > TimeSpan.Zero ? transcurrido : TimeSpan.Zero);
        }
        DateTimeOffset? ahora = referencia is { } r ? r + funcionamiento : null;

        var nuevoEstado = persistido with { ReferenciaFirmadaUtc = referencia, FuncionamientoDesdeReferencia = funcionamiento };

        // Un rechazo explícito del servidor (licencia liberada o revocada) manda sobre cualquier
        // cálculo local: no se puede usar la licencia revocada alimentando el reloj.
        if (persistido.RechazoServidor is MotivoLicencia.EquipoLiberado or MotivoLicencia.Revocada)
            return Bloqueada(persistido.RechazoServidor.Value, null, nuevoEstado);

        // No signed reference has ever been seen, so there is no "now" to compare dates against.
        if (ahora is null)
            return Bloqueada(
                sobre is null ? MotivoLicencia.SinRegistro
                : resultadoLicencia!.EsValida ? MotivoLicencia.HuellaDistinta
                : MotivoLicencia.FirmaInvalida,
                sobre is not null && resultadoLicencia!.EsValida ? resultadoLicencia.Datos : null, nuevoEstado);

        var objetivo = ahora.Value;

        // Excepción de equipo firmada por el registro.
        if (datosRegistro?.ExentoHasta is { } exentoHasta && exentoHasta > objetivo)
        {
            var msg = $"Equipo exento por PELTERIO hasta el {FechaMexico(exentoHasta)}.";
            return new EvaluacionLicencia(EstadoLicencia.Vigente, MotivoLicencia.Exento, msg, null, null,
                                          nuevoEstado with { InicioGraciaUtc = null });
        }

        if (sobre is null)
        {
            if (datosRegistro is null)
                return Bloqueada(MotivoLicencia.SinRegistro, null, nuevoEstado);

            // Trial implícito a partir del primer contacto firmado con el registro.
            var trialFin = datosRegistro.PrimerContactoUtc.AddDays(datosRegistro.DiasGraciaInicial);
            // The trial's grace start is pinned to the first signed contact, not to the current
            // run.
            var estadoTrial = nuevoEstado with { InicioGraciaUtc = datosRegistro.PrimerContactoUtc };
            return objetivo < trialFin
                ? new EvaluacionLicencia(EstadoLicencia.EnGracia, MotivoLicencia.SinActivar,
                                         Mensaje(MotivoLicencia.SinActivar), DiasHasta(trialFin, objetivo), null, estadoTrial)
                : Bloqueada(MotivoLicencia.SinActivar, null, estadoTrial);
        }

        if (!resultadoLicencia!.EsValida)
            return Bloqueada(MotivoLicencia.FirmaInvalida, null, nuevoEstado);

        var datos = resultadoLicencia.Datos!;
        if (!MismaHuella(datos.Huella, huellaActual))
            return Bloqueada(MotivoLicencia.HuellaDistinta, datos, nuevoEstado);

        // Motivo de caída de la licencia fuera de gracia.
        MotivoLicencia motivo = MotivoLicencia.Ninguno;
        DateTimeOffset? limite = null;
        // Expiry is checked before renewal and the company limit, so only one reason is reported.
        // For expiry, grace counts from the earlier of the two dates.
        if (objetivo > datos.VenceEl)
        {
            motivo = MotivoLicencia.Vencida;
            limite = Min(datos.VenceEl, datos.ValidaHasta);
        }
        else if (objetivo > datos.ValidaHasta)
        {
            motivo = MotivoLicencia.SinRenovacion;
            limite = datos.ValidaHasta;
        }
        else if (empresasActivas > datos.LimiteEmpresas)
        {
            motivo = MotivoLicencia.ExcesoEmpresas;
            // Exceeding the company limit has no date of its own, so grace counts from the first
            // evaluation that sees it.
            limite = objetivo;
        }

        if (motivo is MotivoLicencia.Ninguno)
            return new EvaluacionLicencia(EstadoLicencia.Vigente, MotivoLicencia.Ninguno, "Licencia vigente.", null,
                                          datos, nuevoEstado with { InicioGraciaUtc = null });

        // Cuenta regresiva de gracia; el fin de la gracia no se mueve al actualizar.
        var limiteOp = limite!.Value;
        // Keeping the earlier of the stored start and the new limit means newer data never pushes
        // the end of grace forward. Example: a stored start of day 0 with a new limit of day 5
        // keeps day 0.
        var inicio = persistido.InicioGraciaUtc is { } ig ? Min(ig, limiteOp) : limiteOp;
        var estadoGracia = nuevoEstado with { InicioGraciaUtc = inicio };

        var finGracia = inicio.AddDays(datos.DiasGracia);
        return objetivo < finGracia
            ? new EvaluacionLicencia(EstadoLicencia.EnGracia, motivo, Mensaje(motivo, datos), DiasHasta(finGracia, objetivo), datos, estadoGracia)
            : Bloqueada(motivo, datos, estadoGracia);
    }

    /// <summary>
    /// Blocked results always report zero days left.
    /// </summary>
    private static EvaluacionLicencia Bloqueada(MotivoLicencia motivo, DatosLicencia? datos, EstadoPersistido persistido)
        => new(EstadoLicencia.Bloqueada, motivo, Mensaje(motivo, datos), 0, datos, persistido);

    /// <summary>
    /// Rounds up: 1.2 days left reports 2, and any positive fraction reports at least 1.
    /// </summary>
    private static int DiasHasta(DateTimeOffset fin, DateTimeOffset ahora)
        => (int)Math.Ceiling((fin - ahora).TotalDays);

    private static DateTimeOffset Min(DateTimeOffset a, DateTimeOffset b) => a < b ? a : b;

    private static DateTimeOffset? Max(DateTimeOffset? a, DateTimeOffset? b)
        => a is null ? b : b is null ? a : a.Value > b.Value ? a : b;

    /// <summary>
    /// Fingerprints match regardless of letter case.
    /// </summary>
    private static bool MismaHuella(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>Texto legible para el motivo.</summary>
    public static string Mensaje(MotivoLicencia motivo, DatosLicencia? datos = null) => motivo switch
    {
        MotivoLicencia.Ninguno => "Licencia vigente.",
        MotivoLicencia.SinActivar => "Esta instalación no tiene una licencia activada.",
        MotivoLicencia.Vencida => "La licencia venció el " + FechaMexico(datos?.VenceEl) + ".",
        MotivoLicencia.SinRenovacion => "No se ha podido renovar la licencia con el servidor de PELTERIO.",
        MotivoLicencia.ExcesoEmpresas => $"Límite de empresas excedido (máximo {datos?.LimiteEmpresas}).",
        MotivoLicencia.FirmaInvalida => "La licencia guardada no es válida.",
        MotivoLicencia.HuellaDistinta => "La licencia pertenece a otro equipo.",
        MotivoLicencia.Revocada => "La licencia fue revocada.",
        MotivoLicencia.EquipoLiberado => "La licencia fue liberada de este equipo.",
        MotivoLicencia.Exento => "Equipo exento por PELTERIO.",
        MotivoLicencia.SinRegistro => "Esta instalación no está registrada con el servidor de PELTERIO. Conéctala a internet para registrarla.",
        _ => motivo.ToString(),
    };

    /// <summary>Fecha DD/MM/AAAA en reloj de México.</summary>
    public static string FechaMexico(DateTimeOffset? instante)
        => instante is { } v ? v.ToOffset(TimeSpan.FromHours(-6)).ToString("dd/MM/yyyy") : "";
}
