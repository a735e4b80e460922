/*
 * Exposes read-only MCP tools that return a company's saved tax status certificates, SAT and IMSS
 * compliance opinions and tax returns as a JSON text block, optionally followed by the PDF as an
 * embedded resource. Each tool records the company in the call context, validates the period, and
 * queries the facade with the user id read from the "sub" claim. A company the facade does not
 * return becomes a rejection in the context plus an error result. For certificates and opinions,
 * the last portal request of the matching type is also fetched and merged into the body as
 * "ultimaPeticion", with a flag saying whether the returned document came from it. PresentarPdf
 * decides for each PDF whether it goes inline and builds its JSON entry, and Respuesta serializes
 * the body with the shared options and appends that block after the text.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;
using DescargaXML.Core.Almacen;
using DescargaXML.Core.Declaraciones;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Mcp;
using DescargaXML.Core.PortalSat;
using Microsoft.AspNetCore.Http;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace DescargaXML.Web.Mcp;

/// <summary>
/// Herramientas MCP de constancias, opiniones y declaraciones (solo lectura): contenido guardado, la hora de la captura y los PDF guardados.
/// Las que devuelven fecha traen dos cosas que no se confunden: cuándo se obtuvo el documento y cuándo se pidió por última vez al portal.
/// El PDF va incrustado si no pesa más de cinco megabytes, porque un cliente sin autorización de ficheros no abre nada por otra vía.
/// </summary>
[McpServerToolType]
public sealed class HerramientasDocumentosMcp
{
    /// <summary>
    /// Performs every read; each call passes the user id from UsuarioId along with the company id.
    /// </summary>
    private readonly FachadaDocumentosMcp _fachada;
    private readonly EnlacesMcp _enlaces;
    /// <summary>
    /// Read only by UsuarioId to find the current user.
    /// </summary>
    private readonly IHttpContextAccessor _http;
    /// <summary>
    /// Receives the company id at the start of each tool, and a rejection when the company or a
    /// requested document is not found.
    /// </summary>
    private readonly ContextoLlamadaMcp _contexto;

    public HerramientasDocumentosMcp(FachadaDocumentosMcp fachada, EnlacesMcp enlaces, IHttpContextAccessor http, ContextoLlamadaMcp contexto)
    {
        _fachada = fachada;
        _enlaces = enlaces;
        _http = http;
        _contexto = contexto;
    }

    private static readonly JsonSerializerOptions Opciones = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>Más allá de este tamaño el PDF no cabe en la respuesta y su ruta ya es la forma de traerlo.</summary>
    public const long LimitePdfIncrustadoBytes = 5L * 1024 * 1024;

    /// <summary>
    /// Readable document names written into the "documento" field by Documento.
    /// </summary>
    private const string TipoConstancia = "Constancia de situación fiscal";
    private const string TipoOpinionSat = "Opinión de cumplimiento SAT (32-D)";
    private const string TipoOpinionImss = "Opinión de cumplimiento IMSS";

    [McpServerTool(Name = "constancia", ReadOnly = true, Idempotent = true, OpenWorld = false)]
    [Description("Constancia de situación fiscal guardada de una empresa: la más reciente o la de un periodo (año y mes). Responde los regímenes y las obligaciones leídos de la constancia, la fecha de obtención (hora de México), el enlace a la web y el PDF (incrustado si pesa 5 MB o menos). Si el PDF se borró por plazo, no está en el almacén o el SAT ya no lo entrega, lo dice. Solo lectura.")]
    public async Task<CallToolResult> Constancia(
        [Description("Id de la empresa (de listar_empresas).")] int empresa,
        [Description("Año de la constancia. Opcional; sin año, la más reciente.")] int? anio = null,
        [Description("Mes (1 a 12) de la constancia; requiere año. Opcional.")] int? mes = null,
        CancellationToken ct = default)
    {
        // Runs before validation, so the company is recorded even when the period is rejected.
        _contexto.Empresa(empresa);
        // A bad period returns before any facade call.
        var periodo = ValidarPeriodo(anio, mes);
        if (periodo is not null) return Error(periodo);
        var busqueda = await _fachada.ConstanciaAsync(UsuarioId(), empresa, anio, mes, ct);
        // When the facade marks the company as not visible, the call is rejected in the context
        // and answered with the same not-found text used elsewhere.
        if (!busqueda.EmpresaVisible)
        {
            _contexto.Rechazar(empresa);
            return Error("La empresa no existe.");
        }
        // Fetched before checking for a document, so an empty result still reports a queued,
        // running or failed request.
        var peticion = await _fachada.UltimaPeticionAsync(UsuarioId(), empresa, TipoDocumentoPortalSat.Constancia, ct);
        if (busqueda.Documento is null)
            return SinDocumento("constancias", empresa, anio, mes, Peticion(peticion, null, null));
        var d = busqueda.Documento;
        var avisos = new List<string>();
        // Only the most recent certificate keeps its obligations, so an older one gets this
        // warning and obligacionesDeLaMasReciente is false.
        if (!d.Datos.EsLaMasReciente)
            avisos.Add("La base solo guarda las obligaciones de la constancia más reciente; esta no las conserva.");
        // The web link filters by the document's year only, even when a month was requested.
        return Documento(TipoConstancia, "constancia", empresa, d,
            new
            {
                regimenes = d.Datos.Regimenes.Select(r => new { clave = r.Clave, descripcion = r.Descripcion, fechaInicio = r.FechaInicio, fechaFin = r.FechaFin }),
                obligaciones = d.Datos.Obligaciones.Select(o => new { obligacion = o.Descripcion, o.FechaInicio, o.Familia }),
                obligacionesDeLaMasReciente = d.Datos.EsLaMasReciente
            },
            avisos,
            ruta: $"/Constancias?Filtrado=true&EmpresaIds={empresa}&Anio={d.Anio}",
            rutaPdf: $"/Constancias?handler=Pdf&id={d.Id}",
            ultimaPeticion: Peticion(peticion, d.Id, d.DescargadaUtc));
    }

    [McpServerTool(Name = "opinion_sat", ReadOnly = true, Idempotent = true, OpenWorld = false)]
    [Description("Opinión de cumplimiento del SAT (32-D) guardada de una empresa: la más reciente o la de un mes (año y mes). Responde el sentido (Positiva, Negativa u Otra), el valor del SAT, el folio, la fecha de obtención (hora de México), el enlace a la web y el PDF (incrustado si pesa 5 MB o menos). Solo lectura.")]
    public Task<CallToolResult> OpinionSat(
        [Description("Id de la empresa (de listar_empresas).")] int empresa,
        [Description("Año de la opinión. Opcional; sin año, la más reciente.")] int? anio = null,
        [Description("Mes (1 a 12) de la opinión; requiere año. Opcional.")] int? mes = null,
        CancellationToken ct = default)
        => OpinionAsync(InstitucionOpinion.Sat, empresa, anio, mes, ct);

    [McpServerTool(Name = "opinion_imss", ReadOnly = true, Idempotent = true, OpenWorld = false)]
    [Description("Opinión de cumplimiento del IMSS guardada de una empresa: la más reciente o la de un mes (año y mes). Responde el sentido (Positiva, Negativa u Otra), el valor del IMSS, el folio, la fecha de obtención (hora de México), el enlace a la web y el PDF (incrustado si pesa 5 MB o menos). Solo lectura.")]
    public Task<CallToolResult> OpinionImss(
        [Description("Id de la empresa (de listar_empresas).")] int empresa,
        [Description("Año de la opinión. Opcional; sin año, la más reciente.")] int? anio = null,
        [Description("Mes (1 a 12) de la opinión; requiere año. Opcional.")] int? mes = null,
        CancellationToken ct = default)
        => OpinionAsync(InstitucionOpinion.Imss, empresa, anio, mes, ct);

    /// <summary>
    /// Shared by both opinion tools. The institution selects the display name, the portal request
    /// type to look up, the noun in the empty message and the resource key used in the PDF URI.
    /// </summary>
    private async Task<CallToolResult> OpinionAsync(InstitucionOpinion institucion, int empresa, int? anio, int? mes, CancellationToken ct)
    {
        _contexto.Empresa(empresa);
        var periodo = ValidarPeriodo(anio, mes);
        if (periodo is not null) return Error(periodo);
        var busqueda = await _fachada.OpinionAsync(UsuarioId(), empresa, institucion, anio, mes, ct);
        if (!busqueda.EmpresaVisible)
        {
            _contexto.Rechazar(empresa);
            return Error("La empresa no existe.");
        }
        var tipo = institucion == InstitucionOpinion.Imss ? TipoOpinionImss : TipoOpinionSat;
        var peticion = await _fachada.UltimaPeticionAsync(UsuarioId(), empresa,
            institucion == InstitucionOpinion.Imss ? TipoDocumentoPortalSat.OpinionImss : TipoDocumentoPortalSat.Opinion, ct);
        if (busqueda.Documento is null)
            return SinDocumento(institucion == InstitucionOpinion.Imss ? "opiniones IMSS" : "opiniones SAT", empresa, anio, mes, Peticion(peticion, null, null));
        var d = busqueda.Documento;
        // Opinions add no warnings of their own, so an empty list is passed.
        return Documento(tipo, institucion == InstitucionOpinion.Imss ? "opinion-imss" : "opinion-sat", empresa, d,
            new
            {
                institucion = institucion == InstitucionOpinion.Imss ? "IMSS" : "SAT",
                sentido = d.Datos.Sentido.ToString(),
                valorSat = d.Datos.ValorSat,
                folio = d.Datos.Folio,
                origen = d.Datos.Origen.ToString()
            },
            [],
            ruta: $"/Opiniones?Filtrado=true&EmpresaIds={empresa}&Anio={d.Anio}",
            rutaPdf: $"/Opiniones?handler=Pdf&id={d.Id}",
            ultimaPeticion: Peticion(peticion, d.Id, d.DescargadaUtc));
    }

    /// <summary>
    /// Builds the single-document reply from the common fields, the tool-specific datos object, the
    /// PDF entry and any request info merged by ConPeticion. The period is zero-padded, so year
    /// 2024 and month 3 give "2024-03".
    /// </summary>
    private CallToolResult Documento<T>(
        string tipo, string clave, int empresa, DocumentoGuardadoMcp<T> d,
        object datos, List<string> avisos, string ruta, string rutaPdf, object? ultimaPeticion = null)
    {
        // The embedded block, when there is one, becomes a second content block after the JSON
        // text.
        var (json, bloque) = PresentarPdf(d.Pdf, clave, d.Id, rutaPdf);
        return Respuesta(
            ConPeticion(new
            {
                documento = tipo,
                id = d.Id,
                empresaId = empresa,
                periodo = $"{d.Anio:0000}-{d.Mes:00}",
                obtenida = Fecha(d.DescargadaUtc),
                datos,
                pdf = json,
                enlace = _enlaces.Absoluto(ruta),
                avisos
            }, ultimaPeticion),
            bloque);
    }

    /// <summary>
    /// Both inlining and the note depend on the read. An OK read of 6,000,000 bytes exceeds
    /// 5,242,880, so it is not inlined and the note carries the absolute web link. An OK read of
    /// 2,000,000 bytes is inlined and the note is null.
    /// </summary>
    private PresentacionPdf PresentarPdf(DescargaPdf pdf, string clave, int id, string rutaPdf)
    {
        var lectura = pdf.Lectura;
        // Contenido is only measured when the read is OK, because of the short-circuit.
        var incrustado = lectura.Ok && lectura.Contenido.Length <= LimitePdfIncrustadoBytes;
        // Each failed state has its own message. The default arm covers OK reads and adds a note
        // only when the PDF was not inlined.
        string? texto = lectura.Estado switch
        {
            EstadoLectura.BorradoPorPlazo => lectura.MesesPlazo is { } m
                ? $"El PDF se borró por plazo de {m} meses."
                : "El PDF se borró por plazo de conservación.",
            EstadoLectura.Faltante => "El PDF no está en el almacén de documentos.",
            EstadoLectura.NoDisponible => "El SAT ya no lo entrega, así que el PDF no está disponible.",
            _ => incrustado ? null : "El PDF pesa más de 5 MB y no va en la respuesta; ábrelo en la web: " + _enlaces.Absoluto(rutaPdf)
        };
        // Size and link are filled only for an OK read and are null otherwise, while the id and
        // textual state are always present.
        var json = new
        {
            id,
            estado = TextoEstado(lectura.Estado),
            incrustado,
            tamanoBytes = lectura.Ok ? lectura.Contenido.Length : (int?)null,
            enlace = lectura.Ok ? _enlaces.Absoluto(rutaPdf) : null,
            aviso = texto
        };
        EmbeddedResourceBlock? bloque = incrustado
            ? new EmbeddedResourceBlock
            {
                Resource = BlobResourceContents.FromBytes(lectura.Contenido, $"control-agent://documentos/{clave}/{id}.pdf", "application/pdf")
            }
            : null;
        return new PresentacionPdf(json, bloque);
    }

    /// <summary>
    /// Lo que la base sabe de la última petición de este tipo y si el documento que se devuelve es su resultado:
    /// por el id del documento que dejó la petición o, si no lo guardó, porque el documento se obtuvo después de pedirla.
    /// </summary>
    private object? Peticion(UltimaPeticionMcp? p, int? documentoId, DateTime? documentoUtc)
    {
        // Without a known request this returns null, and ConPeticion then leaves out the
        // ultimaPeticion field.
        if (p is null) return null;
        // A match is possible only for a "lista" request and a returned document. If the request
        // stored a document id, the ids must be equal. Otherwise the document must be obtained at
        // or after the request was created: a request created at 10:00 matches a document obtained
        // at 10:05 but not one obtained at 09:00.
        var es = p.Estado == "lista"
                 && documentoId is not null
                 && (p.DocumentoId is { } id
                     ? id == documentoId
                     : documentoUtc is { } u && u >= p.CreadoUtc);
        return new
        {
            intento = p.IntentoId,
            fecha = Fecha(p.CreadoUtc),
            pedidaPor = p.Usuario,
            estado = p.Estado,
            motivo = p.Estado == "fallida" ? p.Mensaje : null,
            esResultadoDeLaPeticion = es,
            nota = p.Estado switch
            {
                "en cola" => "La petición sigue en cola; el documento de abajo (si lo hay) es anterior. Vuelve a consultar en unos minutos.",
                "en proceso" => "La consulta al portal está en proceso; el documento de abajo (si lo hay) es anterior. Vuelve a consultar en unos minutos.",
                "lista" => es ? "Este documento es el resultado de esa petición." : "La petición terminó bien; el documento de abajo es otro (de otro periodo o anterior).",
                _ => "La petición falló y no se reintenta sola. Puedes pedirla de nuevo desde la web."
            }
        };
    }

    /// <summary>
    /// The period suffix is empty with no year, " en 2024" with only a year, and " en 2024-03" with
    /// year 2024 and month 3.
    /// </summary>
    private CallToolResult SinDocumento(string nombre, int empresa, int? anio, int? mes, object? ultimaPeticion = null)
    {
        var periodo = anio is null ? "" : mes is null ? $" en {anio}" : $" en {anio}-{mes:00}";
        return Respuesta(ConPeticion(new { empresaId = empresa, mensaje = $"No hay {nombre} guardadas{periodo}." }, ultimaPeticion));
    }

    /// <summary>
    /// Anonymous objects cannot gain members, so the body is serialized to a JsonObject and the
    /// field is added there. Respuesta then serializes that node unchanged.
    /// </summary>
    private static object ConPeticion(object cuerpo, object? ultimaPeticion)
    {
        if (ultimaPeticion is null) return cuerpo;
        var nodo = JsonSerializer.SerializeToNode(cuerpo, Opciones)!.AsObject();
        nodo["ultimaPeticion"] = JsonSerializer.SerializeToNode(ultimaPeticion, Opciones);
        return nodo;
    }

    [McpServerTool(Name = "declaraciones", ReadOnly = true, Idempotent = true, OpenWorld = false)]
    [Description("Declaraciones guardadas de una empresa (mensuales por omisión, anuales o DIOT), con su estado de pago y sus documentos (acuse, declaración, pago). Con año y mes, ese periodo; solo con año, el ejercicio (en mensuales, los meses que tienen declaraciones); sin año, la más reciente. Hasta 50 declaraciones por respuesta. El PDF sale solo si pides un documento por id (de la misma respuesta) o si la respuesta trae una sola declaración (entonces, su acuse). Solo lectura.")]
    public async Task<CallToolResult> Declaraciones(
        [Description("Id de la empresa (de listar_empresas).")] int empresa,
        [Description("mensual, anual o diot. Opcional; por omisión, mensual.")] string? familia = null,
        [Description("Año. Opcional; sin año, la más reciente.")] int? anio = null,
        [Description("Mes (1 a 12); requiere año y no aplica a la anual. Opcional.")] int? mes = null,
        [Description("Id de un documento (acuse, declaración o pago) de esta respuesta, para traer su PDF. Opcional.")] int? documento = null,
        CancellationToken ct = default)
    {
        _contexto.Empresa(empresa);
        // Family is checked first, then the period, then the annual-without-month rule, and each
        // check returns its own error text.
        if (!Familia(familia, out var fam, out var error)) return Error(error!);
        var periodo = ValidarPeriodo(anio, mes);
        if (periodo is not null) return Error(periodo);
        if (fam == FamiliaDeclaracion.Anual && mes is not null)
            return Error("La declaración anual no lleva mes.");

        // Here a null result, rather than a visibility flag, means the company was not found.
        var consulta = await _fachada.DeclaracionesAsync(UsuarioId(), empresa, fam, anio, mes, ct);
        if (consulta is null)
        {
            _contexto.Rechazar(empresa);
            return Error("La empresa no existe.");
        }
        var avisos = new List<string>();
        // When the result is truncated, the warning reports the full Total with the number 50
        // written literally.
        if (consulta.Recortado)
            avisos.Add($"Hay {consulta.Total} declaraciones; se devuelven las primeras {50}.");
        PresentacionPdf? pdf = null;
        // An explicit document id takes precedence. If that read returns null, the whole call is
        // rejected and answered with an error.
        if (documento is int docId)
        {
            var leido = await _fachada.PdfDeclaracionAsync(UsuarioId(), empresa, docId, ct);
            if (leido is null)
            {
                _contexto.Rechazar(empresa);
                return Error("El documento no existe.");
            }
            pdf = PresentarPdf(leido, "declaracion", docId, $"/Declaraciones/Detalle?handler=Pdf&id={docId}");
        }
        else if (consulta.Total == 1)
        {
            // Relies on Total matching the declarations listed in Periodos; Single throws unless
            // exactly one is found.
            var unica = consulta.Periodos.SelectMany(p => p.Declaraciones).Single();
            // Prefers the acknowledgement and otherwise takes the first document of any type. A
            // declaration with no documents gets no PDF.
            var doc = unica.Documentos.FirstOrDefault(x => x.Tipo == TipoDocumentoDeclaracion.Acuse) ?? unica.Documentos.FirstOrDefault();
            // Unlike the explicit-id path, a null read here only leaves out the PDF and does not
            // reject the call.
            if (doc is not null && await _fachada.PdfDeclaracionAsync(UsuarioId(), empresa, doc.Id, ct) is { } leido)
                pdf = PresentarPdf(leido, "declaracion", doc.Id, $"/Declaraciones/Detalle?handler=Pdf&id={doc.Id}");
        }
        else if (consulta.Total > 1)
        {
            // With several declarations no PDF is chosen automatically, so the client is told to
            // ask again with a document id.
            avisos.Add("Hay varias declaraciones; para su PDF pide la herramienta con documento (el id de un acuse de la lista).");
        }
        // A Periodo of 0 shows only the year: ejercicio 2023 gives "2023", and period 5 gives
        // "2023-05".
        var periodos = consulta.Periodos.Select(c => new
        {
            periodo = c.Periodo == 0 ? $"{c.Ejercicio}" : $"{c.Ejercicio}-{c.Periodo:00}",
            enlace = _enlaces.Absoluto($"/Declaraciones/Detalle?empresaId={empresa}&familia={c.Familia}&ejercicio={c.Ejercicio}&periodo={c.Periodo}"),
            obligaciones = c.Obligaciones,
            declaraciones = c.Declaraciones.Select(d => new
            {
                id = d.Resumen.Id,
                numeroOperacion = d.Resumen.NumeroOperacion,
                tipo = d.Resumen.TipoDeclaracion,
                fechaPresentacion = d.Resumen.FechaPresentacion.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                importeACargo = d.Resumen.ImporteACargo,
                estadoPago = TextoPago(d.Resumen.EstadoPago),
                lineaCaptura = d.Resumen.LineaCaptura,
                estatusSat = d.Resumen.EstatusSat,
                aviso = d.Resumen.AvisoDocumentos,
                documentos = d.Documentos.Select(x => new { id = x.Id, tipo = TextoDocumento(x.Tipo) })
            })
        });
        // Added after any other warnings, so it appears last in the list.
        if (consulta.Periodos.Count == 0)
            avisos.Add("No hay declaraciones guardadas con esos datos.");
        return Respuesta(
            new
            {
                empresaId = empresa,
                familia = fam.ToString(),
                total = consulta.Total,
                recortado = consulta.Recortado,
                periodos,
                pdf = pdf?.Json,
                enlace = _enlaces.Absoluto($"/Declaraciones?Filtrado=true&EmpresaIds={empresa}&Familia={fam}" + (anio is int a ? $"&Anio={a}" : "")),
                avisos
            },
            pdf?.Bloque);
    }

    /// <summary>PDF ya resuelto: la entrada del listado y el bloque que va incrustado.</summary>
    private sealed record PresentacionPdf(object Json, EmbeddedResourceBlock? Bloque);

    /// <summary>
    /// Values not listed here are reported as "desconocido".
    /// </summary>
    private static string TextoEstado(EstadoLectura e) => e switch
    {
        EstadoLectura.Ok => "ok",
        EstadoLectura.BorradoPorPlazo => "borrado_por_plazo",
        EstadoLectura.Faltante => "faltante",
        EstadoLectura.NoDisponible => "no_disponible",
        _ => "desconocido"
    };

    /// <summary>
    /// Any state besides the three listed is reported as "Sin confirmar".
    /// </summary>
    private static string TextoPago(EstadoPagoDeclaracion e) => e switch
    {
        EstadoPagoDeclaracion.Pagado => "Pagado",
        EstadoPagoDeclaracion.NoPagado => "No pagado",
        EstadoPagoDeclaracion.NoAplica => "No aplica",
        _ => "Sin confirmar"
    };

    /// <summary>
    /// Document types not listed are reported as "Otro".
    /// </summary>
    private static string TextoDocumento(TipoDocumentoDeclaracion t) => t switch
    {
        TipoDocumentoDeclaracion.Declaracion => "Declaración",
        TipoDocumentoDeclaracion.Acuse => "Acuse",
        TipoDocumentoDeclaracion.Pago => "Pago",
        _ => "Otro"
    };

    /// <summary>
    /// Input is trimmed and lowercased, so " Anual " is accepted. Null, empty or whitespace-only
    /// text falls back to monthly. On error the output family is still Mensual and must be ignored.
    /// </summary>
    private static bool Familia(string? texto, out FamiliaDeclaracion familia, out string? error)
    {
        error = null;
        familia = FamiliaDeclaracion.Mensual;
        switch (texto?.Trim().ToLowerInvariant())
        {
            case null:
            case "":
            case "mensual":
                return true;
            case "anual":
                familia = FamiliaDeclaracion.Anual;
                return true;
            case "diot":
                familia = FamiliaDeclaracion.Diot;
                return true;
            default:
                error = "La familia debe ser mensual, anual o diot.";
                return false;
        }
    }

    /// <summary>
    /// Checks run in order: year range, month range, then month without year. For example, no year
    /// with month 13 reports the month range, not the missing year.
    /// </summary>
    private static string? ValidarPeriodo(int? anio, int? mes)
    {
        if (anio is int a && (a < 2000 || a > 2100))
            return "El año debe estar entre 2000 y 2100.";
        if (mes is int m && (m < 1 || m > 12))
            return "El mes debe estar entre 1 y 12.";
        if (mes is not null && anio is null)
            return "Para el mes indica también el año.";
        return null;
    }

    /// <summary>
    /// Converts the UTC value with HoraMexico and formats it as year-month-day hours:minutes,
    /// followed by the Mexico-time label.
    /// </summary>
    private static string Fecha(DateTime utc)
        => HoraMexico.DesdeUtc(utc).ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) + " (hora de México)";

    /// <summary>
    /// A missing context, a missing claim or a non-integer value gives null, which is passed to the
    /// facade unchanged.
    /// </summary>
    private int? UsuarioId()
        => int.TryParse(_http.HttpContext?.User.FindFirst("sub")?.Value, out var id) ? id : null;

    /// <summary>
    /// The JSON text always comes first, and any PDF is appended after it.
    /// </summary>
    private static CallToolResult Respuesta(object datos, EmbeddedResourceBlock? pdf = null)
    {
        var bloques = new List<ContentBlock> { new TextContentBlock { Text = JsonSerializer.Serialize(datos, Opciones) } };
        if (pdf is not null) bloques.Add(pdf);
        return new CallToolResult { Content = bloques };
    }

    /// <summary>
    /// Error results carry plain text rather than JSON and set IsError.
    /// </summary>
    private static CallToolResult Error(string texto) => new()
    {
        Content = [new TextContentBlock { Text = texto }],
        IsError = true
    };
}
