using System.Globalization;
using System.Text.RegularExpressions;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Pendientes;

/// <summary>
/// Construye el detalle de cada tarjeta: los comprobantes,
/// empresas, montos, fechas y periodos reales sobre los que se cuenta el motivo.
/// El motivo que llega del colector es la conclusión; este class entrega el sustento.
/// </summary>
/// <remarks>
/// Las consultas a CFDIs / EnviosContabilidad se hacen en lote: una consulta por tipo
/// de tarjeta, no una por tarjeta.
/// </remarks>
public sealed class DetallePendientesLista
{
    private const int MaximoMotivo = 140;

    private static readonly CultureInfo EsMx = CultureInfo.GetCultureInfo("es-MX");

    private static readonly Regex CuentaSinContabilizar = new(
        @"(\d+) CFDI sin contabilizar(?: · (\$[\d,]+\.\d{2} MXN))?",
        RegexOptions.CultureInvariant);

    private static readonly Regex FechaCancelacion = new(
        @"cancelado el \d{2}/\d{2}/\d{4} \(SAT\)|cancelación detectada el \d{2}/\d{2}/\d{4}",
        RegexOptions.CultureInvariant);

    /// <summary>El motivo crudo cuando el portal del SAT no respondió a tiempo.</summary>
    private static readonly Regex TiempoAgotadoPortal = new(
        @"^Timeout \d+ms exceeded\.?$",
        RegexOptions.CultureInvariant);

    private const string PeriodoDeclarado = "El periodo ya estaba declarado";

    private readonly AppDbContext _db;

    public DetallePendientesLista(AppDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Calcula el detalle de un lote de tarjetas. Una tarjeta que no admite detalle
    /// aparece con renglones vacios.
    /// </summary>
    public async Task<IReadOnlyDictionary<int, DetalleRenglon>> LeerAsync(
        IReadOnlyList<TarjetaPendiente> tarjetas,
        CancellationToken ct)
    {
        // Every card first gets its default detail, and the passes below overwrite only the cards
        // they can explain. A card whose lookup or parse fails keeps this default, which is empty
        // unless it is a manual card.
        var resultado = new Dictionary<int, DetalleRenglon>();

        foreach (var t in tarjetas)
        {
            resultado[t.Id] = PorMotivo(t);
        }

        var cancelaciones = tarjetas
            .Where(t => t.Tipo == TipoPendiente.CancelacionTardia && t.Clave is not null)
            .ToList();
        if (cancelaciones.Count > 0)
        {
            var cfdis = await CfdisAsync(cancelaciones, ct);
            foreach (var t in cancelaciones)
            {
                // The UUID is uppercased here because CfdisAsync builds its dictionary keys in
                // uppercase.
                if (cfdis.TryGetValue((t.EmpresaId, t.Clave!.ToUpperInvariant()), out var cfdi))
                {
                    resultado[t.Id] = Cancelacion(t, cfdi);
                }
            }
        }

        var rechazos = tarjetas
            .Where(t => t.Tipo == TipoPendiente.ContabilidadRechazada && t.Clave is not null)
            .ToList();
        if (rechazos.Count > 0)
        {
            var envios = await EnviosAsync(rechazos, ct);
            foreach (var t in rechazos)
            {
                if (envios.TryGetValue((t.EmpresaId, t.Clave!), out var envio))
                {
                    resultado[t.Id] = Rechazo(t, envio);
                }
            }
        }

        foreach (var t in tarjetas.Where(t => t.Tipo == TipoPendiente.Declaracion))
        {
            var declaracion = Declaracion(t);
            if (declaracion is not null)
            {
                resultado[t.Id] = declaracion;
            }
        }

        foreach (var t in tarjetas.Where(t => t.Tipo == TipoPendiente.CfdiSinContabilizar))
        {
            var sinContabilizar = SinContabilizar(t);
            if (sinContabilizar is not null)
            {
                resultado[t.Id] = sinContabilizar;
            }
        }

        return resultado;
    }

    /// <summary>
    /// El total de un comprobante expresado en MXN.
    /// Null cuando la moneda es extranjera y el CFDI no trae el tipo de cambio para saber
    /// cuánto significaba al emitirlo.
    /// </summary>
    public static decimal? ImporteMxn(decimal total, string moneda, decimal? tipoCambio)
    {
        // A blank currency counts as pesos, so the total is returned unconverted.
        if (string.IsNullOrWhiteSpace(moneda) || moneda.Trim().Equals("MXN", StringComparison.OrdinalIgnoreCase))
        {
            return total;
        }

        // This also rejects a zero or negative exchange rate, not just a missing one. Returning
        // null makes the caller drop the amount line.
        if (tipoCambio is not > 0)
        {
            return null;
        }

        // For example, 100.00 USD at 17.12345 gives 1712.345, which rounds away from zero to
        // 1712.35.
        return Math.Round(total * tipoCambio.Value, 2, MidpointRounding.AwayFromZero);
    }

    public static string FormatoMonto(decimal mxn)
    {
        // For example, 1234.5 becomes "$1,234.50 MXN". This is the shape the CuentaSinContabilizar
        // pattern expects in its optional amount.
        return "$" + mxn.ToString("N2", EsMx) + " MXN";
    }

    private static DetalleRenglon PorMotivo(TarjetaPendiente t)
    {
        // El colector te pide un motivo: ese motivo es el detalle. Cualquier otra tarjeta
        // (de CUENTA, como "Mensual no declarado") se explica sola en la celda Motivo.
        if (t.Tipo != TipoPendiente.Manual || string.IsNullOrWhiteSpace(t.Titulo) || string.IsNullOrWhiteSpace(t.Motivo))
        {
            return new DetalleRenglon([], null);
        }

        return new DetalleRenglon([Recortar(t.Motivo.Trim())], null);
    }

    private static DetalleRenglon? Declaracion(TarjetaPendiente t)
    {
        // Only the part of Clave before the first '-' is parsed, and the parse is case-sensitive.
        // A null Clave fails the parse, and the card keeps its default detail.
        if (!Enum.TryParse<FamiliaDeclaracion>(t.Clave?.Split('-')[0], out var familia))
        {
            return null;
        }

        // El motivo guardado lleva el periodo ("DIOT 2026-04: detalle"): el renglon solo
        // lleva el detalle.
        var motivo = t.Motivo;
        // The period prefix is dropped only up to the first ": ". Without one, the whole reason is
        // used.
        var separador = motivo.IndexOf(": ", StringComparison.Ordinal);
        var detalle = (separador >= 0 ? motivo[(separador + 2)..] : motivo).Trim();

        // Si el motivo guardado fue el excepcion cruda del browser, traducir al usuario.
        if (TiempoAgotadoPortal.IsMatch(detalle))
        {
            detalle = "No se pudo consultar el portal del SAT (tiempo agotado)";
        }

        // An empty detail still yields a footer with the family name.
        return new DetalleRenglon(
            detalle.Length > 0 ? new[] { detalle } : Array.Empty<string>(),
            NombreFamilia(familia));
    }

    private static DetalleRenglon? SinContabilizar(TarjetaPendiente t)
    {
        // For example, "3 CFDI sin contabilizar · $1,234.50 MXN" gives the line "$1,234.50 MXN"
        // and the footer "3 CFDI sin contabilizar". Without the amount, there are no lines.
        var match = CuentaSinContabilizar.Match(t.Motivo);
        if (!match.Success)
        {
            return null;
        }

        var pie = match.Groups[1].Value + " CFDI sin contabilizar";
        return new DetalleRenglon(
            match.Groups[2].Success ? new[] { match.Groups[2].Value } : Array.Empty<string>(),
            pie);
    }

    private static DetalleRenglon Cancelacion(TarjetaPendiente t, FilaCfdi cfdi)
    {
        // The card's RFC decides the direction. Any issuer RFC other than the card's counts as
        // received.
        var emitida = string.Equals(cfdi.RfcEmisor, t.Rfc, StringComparison.OrdinalIgnoreCase);

        var pie = new List<string> { emitida ? "Emitida" : "Recibida" };
        if (!string.IsNullOrWhiteSpace(cfdi.TipoComprobante))
        {
            pie.Add(cfdi.TipoComprobante.Trim());
        }

        // Blank parts are skipped, so this yields "A-123", "123", or nothing.
        var numero = string.Join("-",
            new[] { cfdi.Serie, cfdi.Folio }
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(s => s.Trim()));
        if (numero.Length > 0)
        {
            pie.Add(numero);
        }

        // The counterparty is the other side of the invoice: the receiver for issued ones and the
        // issuer for received ones.
        var contraparte = emitida ? cfdi.NombreReceptor : cfdi.NombreEmisor;
        if (!string.IsNullOrWhiteSpace(contraparte))
        {
            pie.Add(contraparte.Trim());
        }

        var renglones = new List<string>();

        if (ImporteMxn(cfdi.Total, cfdi.Moneda, cfdi.TipoCambio) is { } mxn)
        {
            renglones.Add(FormatoMonto(mxn));
        }

        // The first-detection time is converted from UTC before formatting. Invariant culture
        // fixes the dd/MM/yyyy separators.
        renglones.Add("detectada el " + HoraMexico.DesdeUtc(t.PrimeraVezUtc).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture));

        // Si ya había una declaración del pago y todavía no se ajusta: la consecuencia
        // real de esta cancelación, separada del mensaje del portal.
        if (t.Motivo.Contains(PeriodoDeclarado, StringComparison.Ordinal))
        {
            renglones.Add(PeriodoDeclarado);
        }

        // This copies the portal's cancellation date text as-is when the stored reason contains
        // it.
        var match = FechaCancelacion.Match(t.Motivo);
        if (match is not null && match.Success)
        {
            renglones.Add(match.Value);
        }

        return new DetalleRenglon(renglones, string.Join(" · ", pie));
    }

    private static DetalleRenglon Rechazo(TarjetaPendiente t, FilaEnvio envio)
    {
        // The participle agrees with the file type's gender and number. For example, Balanza takes
        // "rechazada".
        var pie = $"{FuenteContabilidadElectronica.NombreTipo(envio.TipoArchivo)} {Participio(envio.TipoArchivo)}";

        // El portal te indica por que lo rechazo: ese mensaje es el detalle que falta.
        var renglones = new List<string>();
        if (!string.IsNullOrWhiteSpace(envio.Motivo))
        {
            renglones.Add(envio.Motivo.Trim());
        }

        return new DetalleRenglon(renglones, pie);
    }

    private static string Participio(TipoArchivoContabilidad tipo)
    {
        return tipo switch
        {
            TipoArchivoContabilidad.Balanza => "rechazada",
            TipoArchivoContabilidad.Polizas => "rechazadas",
            _ => "rechazado",
        };
    }

    private static string NombreFamilia(FamiliaDeclaracion f)
    {
        return f switch
        {
            FamiliaDeclaracion.Diot => "DIOT",
            FamiliaDeclaracion.Anual => "Declaración anual",
            _ => "Declaración mensual",
        };
    }

    private static string Recortar(string texto)
    {
        // The text is cut to 139 characters plus the ellipsis, so the result is never longer than
        // MaximoMotivo (140).
        return texto.Length <= MaximoMotivo ? texto : texto[..(MaximoMotivo - 1)] + "…";
    }

    private sealed record FilaCfdi(
        int EmpresaId,
        string Uuid,
        string RfcEmisor,
        string NombreEmisor,
        string NombreReceptor,
        string TipoComprobante,
        string Serie,
        string Folio,
        decimal Total,
        string Moneda,
        decimal? TipoCambio);

    private sealed record FilaEnvio(
        int EmpresaId,
        string Folio,
        int Ejercicio,
        int Periodo,
        TipoArchivoContabilidad TipoArchivo,
        string Motivo);

    /// <remarks>
    /// Las cancelaciones tardias guardan el UUID del CFDI en la columna Clave; se busca
    /// tanto en mayusculas como en minusculas.
    /// </remarks>
    private async Task<Dictionary<(int EmpresaId, string Uuid), FilaCfdi>> CfdisAsync(
        IReadOnlyList<TarjetaPendiente> tarjetas,
        CancellationToken ct)
    {
        var empresas = tarjetas.Select(t => t.EmpresaId).Distinct().ToList();
        var uuids = tarjetas
            .Select(t => t.Clave!.ToUpperInvariant())
            .Distinct()
            .ToList();
        // Both casings of each UUID are sent because the database comparison checks exact strings.
        // This finds rows stored fully upper- or fully lowercase.
        var variantes = uuids
            .SelectMany(u => new[] { u, u.ToLowerInvariant() })
            .Distinct()
            .ToList();

        var lista = await _db.Cfdis
            .AsNoTracking()
            .Where(c => empresas.Contains(c.EmpresaId) && variantes.Contains(c.Uuid))
            .Select(c => new FilaCfdi(
                c.EmpresaId,
                c.Uuid,
                c.RfcEmisor,
                c.NombreEmisor,
                c.NombreReceptor,
                c.TipoComprobante,
                c.Serie,
                c.Folio,
                c.Total,
                c.Moneda,
                c.TipoCambio))
            .ToListAsync(ct);

        // Keys are uppercased to match the lookup in LeerAsync. If both casings or duplicate rows
        // exist for one company, the first row returned wins.
        return lista
            .GroupBy(f => (f.EmpresaId, Uuid: f.Uuid.ToUpperInvariant()))
            .ToDictionary(g => g.Key, g => g.First());
    }

    private async Task<Dictionary<(int EmpresaId, string Folio), FilaEnvio>> EnviosAsync(
        IReadOnlyList<TarjetaPendiente> tarjetas,
        CancellationToken ct)
    {
        var empresas = tarjetas.Select(t => t.EmpresaId).Distinct().ToList();
        var folios = tarjetas.Select(t => t.Clave!).Distinct().ToList();

        var lista = await _db.EnviosContabilidad
            .AsNoTracking()
            .Where(e => empresas.Contains(e.EmpresaId) && folios.Contains(e.Folio))
            .Select(e => new FilaEnvio(
                e.EmpresaId,
                e.Folio,
                e.Ejercicio,
                e.Periodo,
                e.TipoArchivo,
                e.Motivo))
            .ToListAsync(ct);

        // Duplicate sends with the same company and folio collapse to the first row returned.
        return lista
            .GroupBy(f => (f.EmpresaId, f.Folio))
            .ToDictionary(g => g.Key, g => g.First());
    }
}
