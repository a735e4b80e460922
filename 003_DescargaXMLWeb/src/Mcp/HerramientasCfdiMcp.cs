/*
 * Serves two read-only MCP tools, buscar_cfdi and detalle_cfdi. BuscarCfdi checks and normalizes
 * its text arguments in turn, returning an error result at the first bad one. It then builds a
 * FiltrosBusquedaCfdiMcp and passes it, with the caller's user id from the "sub" claim and the
 * cursor, to FachadaCfdiMcp. DetalleCfdi asks the same facade for one UUID. Both report the
 * company to ContextoLlamadaMcp, through Empresa on access and Rechazar when nothing is found.
 * Results are anonymous objects serialized to JSON text, with web links made absolute by
 * EnlacesMcp, and failures come back as IsError results rather than exceptions.
 */
namespace DescargaXML.Web.Mcp;

using System.ComponentModel;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using DescargaXML.Core.Cfdi;
using DescargaXML.Core.Mcp;
using DescargaXML.Core.Reportes;
using global::ModelContextProtocol.Protocol;
using global::ModelContextProtocol.Server;

/// <summary>Herramientas de lectura de CFDI (buscar y detalle).</summary>
[McpServerToolType]
public sealed class HerramientasCfdiMcp
{
    /// <summary>
    /// Web defaults give camelCase property names. The relaxed encoder leaves accented letters and
    /// characters such as &amp; unescaped, so Spanish text stays readable in the JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Opciones = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// These are compared ordinally after the tipo is trimmed and upper-cased, so "i" is accepted
    /// and "X" is rejected.
    /// </summary>
    private static readonly string[] TiposValidos = ["I", "E", "P", "N", "T"];
    /// <summary>
    /// One or two capital letters followed by exactly two digits: G03 and CP01 match, ABC01 and G3
    /// do not. Keys are upper-cased before the match, so "g03" passes.
    /// </summary>
    private static readonly Regex UsoValido = new("^[A-Z]{1,2}[0-9]{2}$", RegexOptions.CultureInvariant);

    private readonly FachadaCfdiMcp fachada;
    private readonly EnlacesMcp enlaces;
    /// <summary>
    /// Used only by UsuarioId to read the "sub" claim of the current request.
    /// </summary>
    private readonly IHttpContextAccessor http;
    private readonly ContextoLlamadaMcp contexto;

    public HerramientasCfdiMcp(FachadaCfdiMcp fachada, EnlacesMcp enlaces, IHttpContextAccessor http, ContextoLlamadaMcp contexto)
    {
        this.fachada = fachada;
        this.enlaces = enlaces;
        this.http = http;
        this.contexto = contexto;
    }

    [McpServerTool(Name = "buscar_cfdi", ReadOnly = true, Idempotent = true, OpenWorld = false),
     Description("Busca CFDI de una empresa, por páginas de hasta 50. Filtros: periodo (fecha de pago en pagos y nóminas, fecha de emisión en lo demás), sentido (emitidos o recibidos), tipo (I, E, P, N o T), contraparte (RFC o parte del nombre), estatus (vigentes, cancelados o todos) y texto (serie y folio, o UUID). Devuelve UUID, fecha, tipo, serie y folio, emisor y receptor, subtotal, total, moneda, total en MXN, método y forma de pago, uso y estatus, con un enlace a la web por CFDI. Si hay más, trae cursorSiguiente: pásalo tal cual en la siguiente llamada. Requiere el id de listar_empresas. Solo lectura. Usa las cifras tal como vienen; no las recalcules.")]
    public async Task<CallToolResult> BuscarCfdi(
        [Description("Id de la empresa (de listar_empresas).")] int empresa,
        [Description("Inicio del periodo, formato aaaa-mm-dd. Opcional.")] string? desde = null,
        [Description("Fin del periodo, formato aaaa-mm-dd, incluido. Opcional.")] string? hasta = null,
        [Description("emitidos, recibidos o todos. Por omisión, todos.")] string? sentido = null,
        [Description("Tipo de comprobante: I, E, P, N o T. Opcional.")] string? tipo = null,
        [Description("RFC o parte del nombre de la contraparte (cliente o proveedor). Opcional.")] string? contraparte = null,
        [Description("vigentes, cancelados o todos. Por omisión, todos.")] string? estatus = null,
        [Description("Serie y folio, o UUID. Opcional.")] string? texto = null,
        [Description("Uso del CFDI (c_UsoCFDI), por ejemplo G03; varios separados por coma. Cada CFDI se filtra por su propio uso. Opcional.")] string? uso = null,
        [Description("Total mínimo en pesos. Opcional. Los CFDI sin tipo de cambio no entran y se avisa.")] decimal? montoMinimo = null,
        [Description("Total máximo en pesos. Opcional. Los CFDI sin tipo de cambio no entran y se avisa.")] decimal? montoMaximo = null,
        [Description("CFDI por página, de 1 a 50. Por omisión, 50.")] int? limite = null,
        [Description("cursorSiguiente de la respuesta anterior. Opcional; sin él, la primera página.")] string? cursor = null,
        CancellationToken ct = default)
    {
        // The company is recorded before any argument is checked, so a call refused for a bad
        // argument has still registered it. A null page later passes the same id to Rechazar.
        this.contexto.Empresa(empresa);

        if (!Fecha(desde, "desde", out var d, out var error))
        {
            return Error(error);
        }

        if (!Fecha(hasta, "hasta", out var h, out error))
        {
            return Error(error);
        }

        // Both ends are inclusive, so equal dates give a one-day range and only desde after hasta
        // is refused.
        if (d is { } i && h is { } j && i > j)
        {
            return Error("La fecha desde es posterior a la fecha hasta.");
        }

        if (!Sentido(sentido, out var sent))
        {
            return Error("El sentido debe ser emitidos, recibidos o todos.");
        }

        if (!Estatus(estatus, out var estat))
        {
            return Error("El estatus debe ser vigentes, cancelados o todos.");
        }

        // An empty or blank tipo becomes "" here, skips the check below and ends up as a null
        // filter.
        var tipoNormalizado = tipo?.Trim().ToUpperInvariant();
        if (!string.IsNullOrEmpty(tipoNormalizado) && Array.IndexOf(TiposValidos, tipoNormalizado) < 0)
        {
            return Error("El tipo debe ser I, E, P, N o T.");
        }

        // Null means the default of 50. Values above 50 are not refused: they add a warning and
        // are still passed to BuscarAsync as given.
        if (limite is < 1)
        {
            return Error("El límite debe ser de 1 a 50.");
        }

        var avisos = new List<string>();
        if (limite is > 50)
        {
            avisos.Add($"El tope por página es {50}; se devolvieron {50}.");
        }

        // On success, usos is null when no uso was given, otherwise it holds the distinct
        // upper-cased keys.
        if (!Usos(uso, out var usos))
        {
            return Error("El uso debe ser una o más claves de c_UsoCFDI, como G03 o CP01, separadas por coma.");
        }

        // Zero is allowed, and equal minimum and maximum are allowed too.
        if (montoMinimo is < 0 || montoMaximo is < 0)
        {
            return Error("Los montos deben ser cero o mayores.");
        }

        if (montoMinimo is { } mi && montoMaximo is { } ma && mi > ma)
        {
            return Error("El monto mínimo es mayor que el máximo.");
        }

        // Blank optional texts become null so that neither the search nor the history link applies
        // them.
        var filtros = new FiltrosBusquedaCfdiMcp(
            empresa, d, h, sent, string.IsNullOrEmpty(tipoNormalizado) ? null : tipoNormalizado,
            string.IsNullOrWhiteSpace(contraparte) ? null : contraparte.Trim(),
            estat, string.IsNullOrWhiteSpace(texto) ? null : texto.Trim(), usos, montoMinimo, montoMaximo);

        PaginaCfdiMcp? pagina;
        try
        {
            // The user id may be null, and it is passed on as is.
            pagina = await this.fachada.BuscarAsync(UsuarioId(), filtros, cursor, limite ?? 50, ct);
        }
        catch (CursorMcpInvalidoException)
        {
            // Only a bad cursor becomes a tool error here; any other exception from the facade
            // propagates.
            return Error("El cursor no es válido o no corresponde a esta búsqueda. Pide la primera página de nuevo, sin cursor.");
        }

        // A null page is treated as an unknown company, and it is reported to the context with the
        // company id.
        if (pagina is null)
        {
            this.contexto.Rechazar(empresa);
            return Error("La empresa no existe.");
        }

        // Facade warnings follow the local page-size warning, if there is one.
        avisos.AddRange(pagina.Avisos);

        // The history link carries the same filters as the search, but not the amounts, the limit
        // or the cursor.
        return Respuesta(new
        {
            empresaId = empresa,
            total = pagina.Total,
            tamanoPagina = pagina.Tamano,
            hayMas = pagina.HayMas,
            cursorSiguiente = pagina.CursorSiguiente,
            avisos,
            enlace = this.enlaces.Absoluto(LigaHistorial(empresa, filtros)),
            cfdis = pagina.Cfdis.Select(c => Ficha(c, empresa)),
        });
    }

    [McpServerTool(Name = "detalle_cfdi", ReadOnly = true, Idempotent = true, OpenWorld = false),
     Description("Detalle de un CFDI por su UUID (de buscar_cfdi): los datos de la ficha, hasta 200 conceptos, el XML original como texto si pesa 256 KB o menos, y avisos si algo no está. Un UUID que el usuario no puede consultar responde que no existe. Solo lectura. Usa las cifras tal como vienen; no las recalcules.")]
    public async Task<CallToolResult> DetalleCfdi(
        [Description("UUID del CFDI.")] string uuid,
        CancellationToken ct = default)
    {
        // The result carries the detail and, separately, the owning company id.
        var resultado = await this.fachada.DetalleAsync(UsuarioId(), uuid, ct);
        // Whether or not the facade knew the company, the caller gets the same message. Only the
        // id passed to Rechazar differs.
        if (resultado.Detalle is not { } detalle)
        {
            if (resultado.EmpresaId is { } otra)
            {
                this.contexto.Rechazar(otra);
            }
            else
            {
                this.contexto.Rechazar(null);
            }

            return Error("El CFDI no existe.");
        }

        // This relies on the facade always returning an EmpresaId together with a Detalle, and the
        // company is recorded only after that.
        var empresa = resultado.EmpresaId!.Value;
        this.contexto.Empresa(empresa);

        // Payment complements link under this company. Paid documents go through Pago with null
        // and get no link, and related CFDIs link only when they carry a visible company id. @base
        // is escaped only because base is a C# keyword, and it serializes as "base".
        return Respuesta(new
        {
            empresaId = empresa,
            cfdi = Ficha(detalle.Cfdi, empresa),
            conceptos = detalle.Conceptos,
            conceptosTotal = detalle.ConceptosTotal,
            xml = detalle.Xml,
            impuestos = detalle.Impuestos.Select(i => new
            {
                tipo = i.Tipo,
                impuesto = i.Impuesto,
                descripcion = CatalogoCfdi.Describir(CatalogoCfdi.Impuesto, i.Impuesto),
                tipoFactor = i.TipoFactor,
                tasaOCuota = i.TasaOCuota,
                @base = i.Base,
                importe = i.Importe,
                importeMxn = i.ImporteMxn,
            }),
            complementosDePago = detalle.ComplementosDePago.Select(p => Pago(p, empresa)),
            documentosPagados = detalle.DocumentosPagados.Select(p => Pago(p, null)),
            relacionados = detalle.Relacionados.Select(r => new
            {
                tipoRelacion = r.TipoRelacion,
                descripcionTipo = CatalogoCfdi.Describir(CatalogoCfdi.TipoRelacion, r.TipoRelacion),
                uuid = r.Uuid,
                enlace = r.EmpresaVisibleId is { } eid ? this.enlaces.Absoluto(LigaCfdi(eid, r.Uuid)) : null,
            }),
            avisos = detalle.Avisos,
            enlace = this.enlaces.Absoluto(LigaCfdi(empresa, detalle.Cfdi.Uuid)),
        });
    }

    /// <summary>
    /// Like the other links, this enlace is passed through enlaces.Absoluto.
    /// </summary>
    private object Ficha(CfdiMcp c, int empresa) => new
    {
        uuid = c.Uuid,
        sentido = c.Sentido,
        fecha = c.Fecha,
        fechaEmision = c.FechaEmision,
        tipo = c.Tipo,
        serie = c.Serie,
        folio = c.Folio,
        emisor = new { rfc = c.RfcEmisor, nombre = c.NombreEmisor },
        receptor = new { rfc = c.RfcReceptor, nombre = c.NombreReceptor },
        moneda = c.Moneda,
        tipoCambio = c.TipoCambio,
        subtotal = c.Subtotal,
        total = c.Total,
        totalMxn = c.TotalMxn,
        metodoPago = c.MetodoPago,
        formaPago = c.FormaPago,
        usoCfdi = c.UsoCfdi,
        cancelado = c.Cancelado,
        aviso = c.Aviso,
        enlace = this.enlaces.Absoluto(LigaCfdi(empresa, c.Uuid)),
    };

    /// <summary>
    /// With a null empresa the enlace is null and no link is built.
    /// </summary>
    private object Pago(LigaPagoMcp p, int? empresa) => new
    {
        uuid = p.Uuid,
        fechaPago = p.FechaPago,
        montoAplicado = p.MontoAplicado,
        moneda = p.Moneda,
        numParcialidad = p.NumParcialidad,
        saldoAnterior = p.SaldoAnterior,
        saldoInsoluto = p.SaldoInsoluto,
        enlace = empresa is { } eid ? this.enlaces.Absoluto(LigaCfdi(eid, p.Uuid)) : null,
    };

    /// <summary>
    /// A blank argument is accepted with usos left null. Otherwise the text is split on commas,
    /// trimmed, stripped of empty pieces, upper-cased and de-duplicated. For example, " g03, G03
    /// ,cp01" yields G03 and CP01, while "," yields no keys and fails.
    /// </summary>
    private static bool Usos(string? texto, out IReadOnlyList<string>? usos)
    {
        usos = null;
        if (string.IsNullOrWhiteSpace(texto))
        {
            return true;
        }

        var claves = texto.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(c => c.ToUpperInvariant())
            .Distinct()
            .ToList();

        // On failure usos stays null, as it was set at the top.
        if (claves.Count == 0 || claves.Any(c => !UsoValido.IsMatch(c)))
        {
            return false;
        }

        usos = claves;
        return true;
    }

    private static string LigaCfdi(int empresa, string uuid) =>
        $"/Cfdis?Filtrado=true&EmpresaIds={empresa}&Documento={Uri.EscapeDataString(uuid)}&Estatus=Todos";

    /// <summary>
    /// Builds the relative query for the web list. Sentido and Estatus are written as their enum
    /// names, and each uso repeats the UsosCfdi parameter. Tipo is not escaped because validation
    /// limited it to one letter.
    /// </summary>
    private static string LigaHistorial(int empresa, FiltrosBusquedaCfdiMcp f)
    {
        var partes = new List<string>
        {
            "Filtrado=true",
            $"EmpresaIds={empresa}",
            $"Sentido={f.Sentido}",
            $"Estatus={f.Estatus}",
        };

        if (f.Desde is { } d)
        {
            // The invariant culture keeps the digits and separators fixed whatever the server
            // culture is.
            partes.Add("Desde=" + d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }

        if (f.Hasta is { } h)
        {
            partes.Add("Hasta=" + h.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }

        if (f.Tipo is { } t)
        {
            partes.Add("TiposComprobante=" + t);
        }

        if (f.Usos is { } usos)
        {
            partes.AddRange(usos.Select(u => "UsosCfdi=" + Uri.EscapeDataString(u)));
        }

        if (f.Contraparte is { } c)
        {
            partes.Add("Contraparte=" + Uri.EscapeDataString(c));
        }

        if (f.Texto is { } tx)
        {
            partes.Add("Documento=" + Uri.EscapeDataString(tx));
        }

        return "/Cfdis?" + string.Join("&", partes);
    }

    /// <summary>
    /// A blank text is accepted as no date. Anything else must match yyyy-MM-dd exactly once
    /// trimmed, with no time part, and the error names the parameter that failed.
    /// </summary>
    private static bool Fecha(string? texto, string nombre, out DateOnly? fecha, out string error)
    {
        error = string.Empty;
        fecha = null;
        if (string.IsNullOrWhiteSpace(texto))
        {
            return true;
        }

        if (DateOnly.TryParseExact(texto.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
        {
            fecha = d;
            return true;
        }

        error = "La fecha " + nombre + " debe tener el formato aaaa-mm-dd.";
        return false;
    }

    private static bool Sentido(string? texto, out SentidoFiltro sentido)
    {
        sentido = SentidoFiltro.Todos;
        switch (texto?.Trim().ToLowerInvariant())
        {
            case null or "" or "todos":
                return true;
            case "emitidos":
                sentido = SentidoFiltro.Emitidas;
                return true;
            case "recibidos":
                sentido = SentidoFiltro.Recibidas;
                return true;
            default:
                return false;
        }
    }

    private static bool Estatus(string? texto, out EstatusCfdiFiltro estatus)
    {
        estatus = EstatusCfdiFiltro.Todos;
        switch (texto?.Trim().ToLowerInvariant())
        {
            case null or "" or "todos":
                return true;
            case "vigentes":
                estatus = EstatusCfdiFiltro.Vigentes;
                return true;
            case "cancelados":
                estatus = EstatusCfdiFiltro.Cancelados;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Null when there is no HttpContext, no "sub" claim, or a claim value that is not an integer.
    /// </summary>
    private int? UsuarioId() =>
        int.TryParse(this.http.HttpContext?.User.FindFirst("sub")?.Value, out var id) ? id : null;

    /// <summary>
    /// The whole result is a single text block holding the serialized JSON.
    /// </summary>
    private static CallToolResult Respuesta(object datos) => new()
    {
        Content = [new TextContentBlock { Text = JsonSerializer.Serialize(datos, Opciones) }],
    };

    /// <summary>
    /// Errors are plain text, not JSON, and are flagged with IsError.
    /// </summary>
    private static CallToolResult Error(string texto) => new()
    {
        IsError = true,
        Content = [new TextContentBlock { Text = texto }],
    };
}
