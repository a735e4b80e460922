/*
 * Exposes two read-only MCP tools over the Despacho's pending items: one lists them with filters
 * and paging, the other shows a single item with its history. ListarPendientes checks each text
 * argument with the private parsers and builds a PeticionPendientesMcp. It then passes that
 * request to FachadaPendientesMcp together with the caller's user id, the page size and the
 * cursor. DetallePendiente asks the same facade for one item. Both turn the result into anonymous
 * objects serialized as JSON text, with absolute web links from EnlacesMcp. The call's
 * ContextoLlamadaMcp is told which company the call touches, and Rechazar is called whenever the
 * facade returns null.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using DescargaXML.Core.Mcp;
using DescargaXML.Core.Pendientes;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Microsoft.AspNetCore.Http;

namespace DescargaXML.Web.Mcp;

/// <summary>
/// Herramientas de los pendientes del Despacho por MCP. Solo lectura.
/// </summary>
[McpServerToolType]
public sealed class HerramientasPendientesMcp
{
    private static readonly JsonSerializerOptions Opciones = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private readonly FachadaPendientesMcp _fachada;
    private readonly EnlacesMcp _enlaces;
    /// <summary>
    /// Used only by UsuarioId, to read the "sub" claim of the current request.
    /// </summary>
    private readonly IHttpContextAccessor _http;
    /// <summary>
    /// Records which company each call touches and when a call is rejected.
    /// </summary>
    private readonly ContextoLlamadaMcp _contexto;

    public HerramientasPendientesMcp(
        FachadaPendientesMcp fachada, EnlacesMcp enlaces,
        IHttpContextAccessor http, ContextoLlamadaMcp contexto)
    {
        _fachada = fachada;
        _enlaces = enlaces;
        _http = http;
        _contexto = contexto;
    }

    [McpServerTool(Name = "listar_pendientes", ReadOnly = true, Idempotent = true, OpenWorld = false),
     Description(
        "Lista los pendientes del Despacho con los mismos filtros de la página: " +
        "empresa, alcance (mios o todos), responsable (con alcance todos: \"sin\" o un id), " +
        "tipos (nombres como Declaracion, ProveedorEfos o CfdiSinContabilizar, separados por " +
        "coma), severidad mínima (baja, media o alta), periodo (desde y hasta en aaaa-mm; por " +
        "omisión los últimos 12 meses), vencidos, vencen el (aaaa-mm-dd), texto a buscar, y si " +
        "incluye pospuestos y resueltos. Por omisión, un contador ve los suyos y los demás " +
        "todos. Cada pendiente trae severidad, motivo, periodo, vencimiento, responsable, un " +
        "enlace a la web y la marca que piden las acciones (comentar_pendiente, posponer_pendiente, " +
        "atender_pendiente). Hasta 50 por página (máximo 100); si hay más, trae " +
        "cursorSiguiente: pásalo tal cual. Solo lectura.")]
    public async Task<CallToolResult> ListarPendientes(
        [Description("Id de una empresa (de listar_empresas). Opcional; sin él, todas las que ves.")] int? empresa = null,
        [Description("mios o todos. Opcional; por omisión, mios para un contador y todos para los demás.")] string? alcance = null,
        [Description("Con alcance todos: \"sin\" (sin responsable) o el id de un usuario. Opcional.")] string? responsable = null,
        [Description("Tipos separados por coma, por ejemplo \"Declaracion,ProveedorEfos\". Opcional.")] string? tipos = null,
        [Description("Severidad mínima: baja, media o alta. Opcional.")] string? severidad = null,
        [Description("Periodo inicial en formato aaaa-mm. Opcional.")] string? desde = null,
        [Description("Periodo final en formato aaaa-mm. Opcional.")] string? hasta = null,
        [Description("true solo para los vencidos (abiertos, no pospuestos y con vencimiento anterior " +
                     "a hoy). Opcional.")] bool vencidos = false,
        [Description("Día de vencimiento, en formato aaaa-mm-dd. Opcional.")] string? venceEl = null,
        [Description("Texto a buscar en razón social, RFC, tipo, motivo, responsable o periodo. " +
                     "Opcional.")] string? buscar = null,
        [Description("true para incluir los pospuestos. Por omisión, no.")] bool pospuestos = false,
        [Description("true para incluir resueltos y cerrados de los últimos 365 días. Por omisión, no.")] bool resueltos = false,
        [Description("Pendientes por página, de 1 a 100. Por omisión, 50.")] int? limite = null,
        [Description("cursorSiguiente de la respuesta anterior. Opcional; sin él, la primera página.")] string? cursor = null,
        CancellationToken ct = default)
    {
        // The company is reported before any validation, so a call that fails later is still tied
        // to that company.
        if (empresa is { } e)
        {
            _contexto.Empresa(e);
        }

        // Zero or negative limits are refused. Values above 100 are clamped with a warning, and
        // null falls back to 50. Example: limite 250 gives tamano 100 and one entry in avisos.
        if (limite is < 1)
        {
            return Error("El límite debe ser de 1 a 100.");
        }

        var avisos = new List<string>();
        var tamano = limite ?? 50;
        if (tamano > 100)
        {
            avisos.Add($"El tope por página es {100}; se devolvieron {100}.");
            tamano = 100;
        }

        // A null alcance leaves the default to the facade. The comparison trims and ignores case,
        // but the facade receives the trimmed text with its original casing.
        if (alcance is not null && !Alcance(alcance))
        {
            return Error("El alcance debe ser mios o todos.");
        }

        // desde and hasta are only checked for the aaaa-mm format here and are passed on unchanged
        // as strings.
        if (!Periodo(desde, nameof(desde), out var errorDesde))
        {
            return Error(errorDesde!);
        }

        if (!Periodo(hasta, nameof(hasta), out var errorHasta))
        {
            return Error(errorHasta!);
        }

        // Null or blank severity succeeds with severidadMinima null, meaning no minimum.
        if (!Severidad(severidad, out var severidadMinima))
        {
            return Error("La severidad debe ser baja, media o alta.");
        }

        // With no types given, filtroTipos is an empty list, not null.
        if (!Tipos(tipos, out var filtroTipos, out var errorTipos))
        {
            return Error(errorTipos!);
        }

        DateOnly? vence = null;
        if (venceEl is not null)
        {
            // The exact format also rejects impossible days. For example, "2024-02-30" fails.
            if (!DateOnly.TryParseExact(venceEl, "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var dia))
            {
                return Error("El día de vencimiento debe tener formato aaaa-mm-dd.");
            }

            vence = dia;
        }

        // A whitespace-only buscar becomes null, so it does not filter at all.
        var peticion = new PeticionPendientesMcp(
            empresa,
            alcance?.Trim(),
            responsable?.Trim(),
            filtroTipos,
            severidadMinima,
            desde,
            hasta,
            vencidos,
            vence,
            string.IsNullOrWhiteSpace(buscar) ? null : buscar.Trim(),
            pospuestos,
            resueltos);

        PaginaPendientesMcp pagina;
        try
        {
            // UsuarioId may be null when the claim is missing or not numeric; the facade receives
            // that null.
            pagina = await _fachada.ListarAsync(UsuarioId(), peticion, tamano, cursor, ct);
        }
        catch (CursorMcpInvalidoException)
        {
            // A cursor that the facade refuses is reported as an ordinary tool error that tells
            // the client to restart without a cursor.
            return Error("El cursor no es válido o no corresponde a esta búsqueda. " +
                         "Pide la primera página de nuevo, sin cursor.");
        }

        // A null page is read as an unknown company. Rechazar gets the requested id, which is null
        // when no company was given.
        if (pagina is null)
        {
            _contexto.Rechazar(empresa);
            return Error("La empresa no existe.");
        }

        // Select is lazy, so Ficha runs while Respuesta serializes the object. Each item looks up
        // its marca in the page's dictionary.
        var fichas = pagina.Pendientes.Select(t => Ficha(t, pagina.Marcas));

        // tamanoPagina reports the clamped size actually used, not the requested limite.
        return Respuesta(new
        {
            total = pagina.Total,
            tamanoPagina = tamano,
            hayMas = pagina.HayMas,
            cursorSiguiente = pagina.CursorSiguiente,
            mensaje = pagina.Mensaje,
            avisos,
            pendientes = fichas,
            enlace = _enlaces.Absoluto("/Despacho?Vista=lista"),
        });
    }

    [McpServerTool(Name = "detalle_pendiente", ReadOnly = true, Idempotent = true, OpenWorld = false),
     Description(
        "Detalle de un pendiente por su id (de listar_empresas o listar_pendientes): motivo, " +
        "empresa, periodo, vencimiento, responsable, estado, la marca (para comentar_pendiente, " +
        "posponer_pendiente y atender_pendiente) y el historial completo, con el nombre de " +
        "quien actuó y la marca \"vía IA\" cuando la acción llegó por una IA. Un pendiente que " +
        "el usuario no ve responde que no existe. Solo lectura.")]
    public async Task<CallToolResult> DetallePendiente(
        [Description("Id del pendiente (de listar_pendientes).")] int pendiente,
        CancellationToken ct = default)
    {
        var detalle = await _fachada.DetalleAsync(UsuarioId(), pendiente, ct);
        // A missing item and one the user cannot see give the same answer. No company is known
        // yet, so Rechazar gets null.
        if (detalle is null)
        {
            _contexto.Rechazar(null);
            return Error("El pendiente no existe.");
        }

        // On success the company comes from the item itself.
        _contexto.Empresa(detalle.EmpresaId);
        // Unlike Ficha, estado is passed as the facade gives it. In the history, a null user name
        // shows as "Sistema", viaIa is true only for the Ia origin, and tipo is the enum name.
        return Respuesta(new
        {
            detalle.Id,
            marca = detalle.Marca,
            empresa = new { id = detalle.EmpresaId, rfc = detalle.Rfc, razonSocial = detalle.RazonSocial },
            tipo = NombresPendiente.Tipo(detalle.Tipo),
            periodo = NombresPendiente.Periodo(detalle.Ejercicio, detalle.Periodo),
            severidad = Severidad(detalle.Severidad),
            motivo = detalle.Motivo,
            titulo = detalle.Titulo,
            estado = detalle.Estado,
            pospuestoHasta = detalle.PospuestoHasta,
            vencimiento = detalle.Vencimiento,
            vencido = detalle.Vencido,
            responsable = detalle.Responsable ?? "Sin responsable",
            historial = detalle.Historial.Select(a => new
            {
                fechaUtc = a.FechaUtc,
                usuario = a.NombreUsuario ?? "Sistema",
                viaIa = a.Origen == Core.Dominio.OrigenActividad.Ia,
                tipo = a.Tipo.ToString(),
                texto = a.Texto,
            }),
            enlace = _enlaces.Absoluto(LigaPendiente(detalle.EmpresaId, detalle.Id)),
        });
    }

    /// <summary>
    /// Builds one list entry. GetValueOrDefault gives marca 0 when the page has no mark for the id.
    /// A postponed item reads "pospuesto" whatever its Estado.
    /// </summary>
    private object Ficha(Core.Pendientes.TarjetaPendiente t, IReadOnlyDictionary<int, int> marcas) => new
    {
        id = t.Id,
        marca = marcas.GetValueOrDefault(t.Id),
        empresa = new { id = t.EmpresaId, rfc = t.Rfc, razonSocial = t.RazonSocial },
        tipo = NombresPendiente.Tipo(t.Tipo),
        periodo = NombresPendiente.Periodo(t.Ejercicio, t.Periodo),
        severidad = Severidad(t.Severidad),
        motivo = t.Motivo,
        titulo = t.Titulo,
        estado = t.Pospuesto ? "pospuesto" : TextoEstado(t.Estado),
        vencimiento = t.Vencimiento,
        vencido = t.Vencido,
        responsable = t.Responsable ?? "Sin responsable",
        enlace = _enlaces.Absoluto(LigaPendiente(t.EmpresaId, t.Id)),
    };

    /// <summary>
    /// Relative path to the client page with the item to attend; EnlacesMcp turns it into an
    /// absolute link.
    /// </summary>
    private static string LigaPendiente(int empresaId, int pendienteId) =>
        $"/Despacho/Cliente/{empresaId}?Atender={pendienteId}";

    /// <summary>
    /// Any value other than Alta or Media, including undefined ones, reads "baja".
    /// </summary>
    private static string Severidad(Core.Dominio.SeveridadPendiente s) => s switch
    {
        Core.Dominio.SeveridadPendiente.Alta => "alta",
        Core.Dominio.SeveridadPendiente.Media => "media",
        _ => "baja",
    };

    /// <summary>
    /// Any state other than Abierto and ResueltoPorUsuario reads "cerrado".
    /// </summary>
    private static string TextoEstado(Core.Dominio.EstadoPendiente e) => e switch
    {
        Core.Dominio.EstadoPendiente.Abierto => "abierto",
        Core.Dominio.EstadoPendiente.ResueltoPorUsuario => "resuelto",
        _ => "cerrado",
    };

    private static bool Alcance(string texto) =>
        texto.Trim().Equals("mios", StringComparison.OrdinalIgnoreCase)
        || texto.Trim().Equals("todos", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns false only for unknown text. Null or blank means no minimum and leaves severidad
    /// null.
    /// </summary>
    private static bool Severidad(string? texto, out Core.Dominio.SeveridadPendiente? severidad)
    {
        severidad = null;
        switch (texto?.Trim().ToLowerInvariant())
        {
            case null or "":
                return true;
            case "baja":
                severidad = Core.Dominio.SeveridadPendiente.Baja;
                return true;
            case "media":
                severidad = Core.Dominio.SeveridadPendiente.Media;
                return true;
            case "alta":
                severidad = Core.Dominio.SeveridadPendiente.Alta;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Null passes, but an empty string fails, because TryParseExact rejects it. "2024-13" also
    /// fails. The error names the parameter through nombre.
    /// </summary>
    private static bool Periodo(string? texto, string nombre, out string? error)
    {
        error = null;
        if (texto is null
            || DateTime.TryParseExact(texto, "yyyy-MM",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
        {
            return true;
        }

        error = $"El periodo {nombre} debe tener formato aaaa-mm.";
        return false;
    }

    /// <summary>
    /// Enum.TryParse would also accept numeric text such as "7", so IsDefined rejects numbers with
    /// no member. Names ignore case, empty pieces are dropped and duplicates are kept. Example:
    /// "declaracion, ,ProveedorEfos" yields two entries. The first bad piece stops the loop with an
    /// error.
    /// </summary>
    private static bool Tipos(string? texto, out IReadOnlyList<Core.Dominio.TipoPendiente> tipos, out string? error)
    {
        var lista = new List<Core.Dominio.TipoPendiente>();
        tipos = lista;
        error = null;

        if (string.IsNullOrWhiteSpace(texto))
        {
            return true;
        }

        foreach (var parte in texto.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            if (!Enum.TryParse(parte, true, out Core.Dominio.TipoPendiente tipo)
                || !Enum.IsDefined(tipo))
            {
                error = $"El tipo \"{parte}\" no existe. Usa nombres como Declaracion, " +
                        "ProveedorEfos o CfdiSinContabilizar.";
                return false;
            }

            lista.Add(tipo);
        }

        return true;
    }

    /// <summary>
    /// Returns null when there is no HttpContext, no "sub" claim or a non-integer value.
    /// </summary>
    private int? UsuarioId()
    {
        var valor = _http.HttpContext?.User.FindFirst("sub")?.Value;
        return int.TryParse(valor, out var id) ? id : null;
    }

    /// <summary>
    /// Success result: a single text block holding the JSON.
    /// </summary>
    private static CallToolResult Respuesta(object datos) => new()
    {
        Content = [new TextContentBlock { Text = JsonSerializer.Serialize(datos, Opciones) }],
    };

    /// <summary>
    /// IsError marks a tool-level failure carrying a readable message, instead of throwing.
    /// </summary>
    private static CallToolResult Error(string texto) => new()
    {
        Content = [new TextContentBlock { Text = texto }],
        IsError = true,
    };
}
