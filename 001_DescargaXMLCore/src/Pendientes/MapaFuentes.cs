using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Pendientes;

/// <summary>
/// Qué <see cref="TipoPendiente"/> recorre cada fuente y qué fuente detecta cada tipo.
/// Lo usan los dos sentidos a la vez: filtrar los pendientes de un buscador y dejar el
/// panel «Recorridos recientes» con lo que de verdad se limpió.
/// </summary>
public static class MapaFuentes
{
    /// <summary>Fuente que detecta cada tipo. Manual y los propios del sistema no tienen ninguna.</summary>
    public static FuentePendientes De(TipoPendiente tipo) => tipo switch
    {
        TipoPendiente.Declaracion => FuentePendientes.Declaraciones,
        TipoPendiente.OpinionNegativa => FuentePendientes.Opiniones,

        TipoPendiente.DocumentoFaltante or TipoPendiente.EfirmaPorVencer or TipoPendiente.CsdPorVencer
            => FuentePendientes.DocumentosVigentes,

        TipoPendiente.CfdiSinContabilizar or TipoPendiente.BaseContableConProblema
            => FuentePendientes.Contabilizacion,

        TipoPendiente.ErrorTecnico => FuentePendientes.ErroresTecnicos,
        TipoPendiente.CancelacionTardia => FuentePendientes.CancelacionesTardias,

        TipoPendiente.ContabilidadRechazada or TipoPendiente.BalanzaFaltante
            => FuentePendientes.ContabilidadElectronica,

        TipoPendiente.IsrNominaNoEnterado => FuentePendientes.VisorSat,
        TipoPendiente.AnticipoPorCompletar => FuentePendientes.Anticipos,
        TipoPendiente.ProveedorEfos => FuentePendientes.Efos,
        TipoPendiente.TopeFacilidadRebasado => FuentePendientes.Facilidades,

        TipoPendiente.NotificacionPorAbrir or TipoPendiente.NotificacionRecibida
            or TipoPendiente.SolicitudCancelacion or TipoPendiente.BuzonPidioFirmar
            or TipoPendiente.ComunicadoBuzon
            => FuentePendientes.BuzonTributario,
        TipoPendiente.AmortizacionInfonavit => FuentePendientes.Infonavit,
        TipoPendiente.IngresosNominalesNoCoinciden => FuentePendientes.IngresosDeclarados,
        TipoPendiente.ValidacionesCfdi => FuentePendientes.Validaciones,
        TipoPendiente.IepsMalCalculado => FuentePendientes.Ieps,
        TipoPendiente.NominaConAlertas => FuentePendientes.Nomina,

        TipoPendiente.Manual or TipoPendiente.ActualizacionDisponible
            or TipoPendiente.AlmacenDocumentos or TipoPendiente.CorreoSinConfigurar
            or TipoPendiente.ServicioActualizadorDetenido or TipoPendiente.CertificadoHttpsPorVencer
            or TipoPendiente.TareaCertificadosSinReportar
            => FuentePendientes.Ninguna,

        _ => throw new ArgumentOutOfRangeException(nameof(tipo)),
    };

    /// <summary>Tipos cubiertos por una fuente.</summary>
    public static IReadOnlyList<TipoPendiente> TiposDe(FuentePendientes fuente) =>
        [.. Enum.GetValues<TipoPendiente>().Where(t => De(t) == fuente)];

    /// <summary>Cada fuente concreta marcada en un conjunto.</summary>
    public static IReadOnlyList<FuentePendientes> Separar(FuentePendientes fuentes) =>
        [.. Enum.GetValues<FuentePendientes>()
            .Where(f => f is not FuentePendientes.Ninguna and not FuentePendientes.Todas)
            .Where(f => fuentes.HasFlag(f))];
}
