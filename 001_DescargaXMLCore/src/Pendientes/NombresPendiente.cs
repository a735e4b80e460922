/*
 * Gives readable Spanish labels for pending items. Tipo maps each pending type to its label, and
 * Periodo builds the period text from the fiscal year and the period number. SinPeriodoFinal uses
 * Periodo to drop that same text from the end of a heading, so a row that already shows the period
 * does not repeat it.
 */
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Pendientes;

/// <summary>Nombres en claro de un pendiente: su tipo y su período.</summary>
public static class NombresPendiente
{
    /// <summary>
    /// Any type not listed falls back to the enum member's name, so an unlisted type still prints
    /// something.
    /// </summary>
    public static string Tipo(TipoPendiente tipo) => tipo switch
    {
        TipoPendiente.Declaracion => "Declaración",
        TipoPendiente.OpinionNegativa => "Opinión negativa",
        TipoPendiente.DocumentoFaltante => "Documento faltante",
        TipoPendiente.EfirmaPorVencer => "e.firma por vencer",
        TipoPendiente.CfdiSinContabilizar => "CFDI sin contabilizar",
        TipoPendiente.ErrorTecnico => "Error técnico",
        TipoPendiente.CancelacionTardia => "Cancelación tardía",
        TipoPendiente.ContabilidadRechazada => "Contabilidad rechazada",
        TipoPendiente.BalanzaFaltante => "Balanza faltante",
        TipoPendiente.Manual => "Manual",
        TipoPendiente.IsrNominaNoEnterado => "ISR de nómina no enterado",
        TipoPendiente.AnticipoPorCompletar => "Anticipo por completar",
        TipoPendiente.ProveedorEfos => "Proveedor EFOS",
        TipoPendiente.TopeFacilidadRebasado => "Tope de facilidad rebasado",
        TipoPendiente.CsdPorVencer => "CSD por vencer",
        TipoPendiente.NotificacionPorAbrir => "Notificación por abrir",
        TipoPendiente.NotificacionRecibida => "Notificación recibida",
        TipoPendiente.SolicitudCancelacion => "Solicitud de cancelación",
        TipoPendiente.BuzonPidioFirmar => "El buzón pide firmar",
        TipoPendiente.AmortizacionInfonavit => "Amortización Infonavit",
        TipoPendiente.IngresosNominalesNoCoinciden => "Ingresos nominales no coinciden",
        TipoPendiente.ActualizacionDisponible => "Actualización disponible",
        TipoPendiente.ValidacionesCfdi => "Validaciones de CFDI",
        TipoPendiente.ComunicadoBuzon => "Comunicado del buzón",
        TipoPendiente.AlmacenDocumentos => "Almacén de documentos",
        TipoPendiente.CorreoSinConfigurar => "Correo sin configurar",
        TipoPendiente.ServicioActualizadorDetenido => "Servicio actualizador detenido",
        TipoPendiente.CertificadoHttpsPorVencer => "Certificado HTTPS por vencer",
        TipoPendiente.TareaCertificadosSinReportar => "Tarea de certificados sin reportar",
        TipoPendiente.BaseContableConProblema => "Base contable con problema",
        TipoPendiente.IepsMalCalculado => "IEPS mal calculado",
        TipoPendiente.NominaConAlertas => "Nómina con alertas",
        _ => tipo.ToString(),
    };

    /// <summary>
    /// "marzo 2026" para un mes, "Ajuste al cierre 2026" para el 13 y sólo el año para el resto;
    /// vacío sin ejercicio.
    /// </summary>
    public static string Periodo(int? ejercicio, int? periodo) => (ejercicio, periodo) switch
    {
        (null, _) => "",
        (_, >= 1 and <= 12) => $"{VentanaPendientes.NombreMes(periodo.Value)} {ejercicio}",
        (_, 13) => $"Ajuste al cierre {ejercicio}",
        _ => $"{ejercicio}",
    };

    /// <summary>
    /// El encabezado sin el período al final, para la fila que ya muestra el período aparte.
    /// Se quita sólo si el encabezado termina con él, sin importar mayúsculas.
    /// </summary>
    public static string SinPeriodoFinal(string encabezado, int? ejercicio, int? periodo)
    {
        // The suffix is built with Periodo, so it matches exactly what the row shows. For fiscal
        // year E and period 13 the text looked for is "Ajuste al cierre E".
        var texto = Periodo(ejercicio, periodo);
        // With no fiscal year Periodo is empty, and the heading comes back untouched.
        if (texto.Length == 0 || !encabezado.EndsWith(texto, StringComparison.OrdinalIgnoreCase))
            return encabezado;
        // Drops the period, then any trailing spaces, commas, colons, hyphens or em dashes, so
        // "Balanza, Ajuste al cierre E" becomes "Balanza".
        var resto = encabezado[..^texto.Length].TrimEnd(' ', ',', ':', '-', '—');
        // A heading that was nothing but the period is kept whole rather than left blank.
        return resto.Length == 0 ? encabezado : resto;
    }
}
