// Stand-in for the licence and update server. Licence calls are always refused (no licence can be issued or
// signed here). Update calls answer from <Carpeta>/versiones/<version>/manifiesto.json (a signed envelope
// {kid,datos,firma} as published) and <Carpeta>/archivos/<sha256>; approvals and reports are appended to
// <Carpeta>/aprobaciones.jsonl and <Carpeta>/reportes.jsonl.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Servidores;

/// <summary>
/// Activation, renewal and registration posts all get 403. The update routes sit behind a filter
/// that only checks for a Bearer prefix, so any token passes. The listing decodes every stored
/// envelope's base64 datos and keeps versions above the installed one in numeric dotted order;
/// missing or non-numeric parts count as 0, so 1.2 equals 1.2.0. It marks the versions named in
/// aprobaciones.jsonl, and destino is the highest version kept. Approval only needs the version's
/// folder to hold a manifest, and reports are appended without any check.
/// </summary>
public static class LicenciasYActualizaciones
{
    public static void Mapear(WebApplication app, string carpeta)
    {
        var versiones = Path.Combine(carpeta, "versiones");
        var archivos = Path.Combine(carpeta, "archivos");

        foreach (var ruta in new[] { "api/v1/activaciones", "api/v1/renovaciones", "api/v1/registros" })
            app.MapPost(ruta, () => Error(StatusCodes.Status403Forbidden, "solicitud_invalida",
                "Este servidor local no emite licencias ni registros."));

        var actualizaciones = app.MapGroup("api/v1/actualizaciones").AddEndpointFilter(async (contexto, siguiente) =>
            contexto.HttpContext.Request.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.Ordinal)
                ? await siguiente(contexto)
                : Error(StatusCodes.Status401Unauthorized, "credencial_invalida", "Falta la credencial."));

        actualizaciones.MapGet("", (string instalada) =>
        {
            var aprobadas = Leer(carpeta, "aprobaciones.jsonl").Select(a => a["version"]!.GetValue<string>()).ToHashSet();
            var disponibles = Manifiestos(versiones)
                .Where(m => Comparar(m["version"]!.GetValue<string>(), instalada) > 0)
                .OrderBy(m => m["version"]!.GetValue<string>(), Comparer<string>.Create(Comparar))
                .Select(m => new JsonObject
                {
                    ["version"] = m["version"]!.GetValue<string>(),
                    ["tipo"] = m["tipo"]!.GetValue<string>(),
                    ["publicadaUtc"] = m["publicadaUtc"]?.GetValue<string>(),
                    ["notas"] = m["notas"]?.GetValue<string>() ?? "",
                    ["estado"] = aprobadas.Contains(m["version"]!.GetValue<string>()) ? "aprobada" : "disponible",
                    ["error"] = null,
                })
                .ToList();
            var ultima = disponibles.LastOrDefault();
            return Results.Json(new JsonObject
            {
                ["instalada"] = instalada,
                ["requiereInstaladorCompleto"] = false,
                ["destino"] = ultima is null ? null : new JsonObject
                {
                    ["version"] = ultima["version"]!.GetValue<string>(),
                    ["tipo"] = ultima["tipo"]!.GetValue<string>(),
                    ["automatica"] = false,
                    ["inmediata"] = ultima["estado"]!.GetValue<string>() == "aprobada",
                },
                ["disponibles"] = new JsonArray([.. disponibles]),
            });
        });

        actualizaciones.MapGet("{version}/manifiesto", (string version) =>
        {
            var ruta = Path.Combine(versiones, Path.GetFileName(version), "manifiesto.json");
            return File.Exists(ruta)
                ? Results.Text(File.ReadAllText(ruta), "application/json")
                : Error(StatusCodes.Status404NotFound, "version_no_encontrada", $"No hay versión {version}.");
        });

        actualizaciones.MapGet("archivos/{sha}", (string sha) =>
        {
            var ruta = Path.Combine(archivos, Path.GetFileName(sha));
            return File.Exists(ruta)
                ? Results.File(ruta, "application/octet-stream")
                : Error(StatusCodes.Status404NotFound, "archivo_no_encontrado", $"No hay archivo {sha}.");
        });

        actualizaciones.MapPost("{version}/aprobacion", async (string version, HttpRequest solicitud) =>
        {
            if (!File.Exists(Path.Combine(versiones, Path.GetFileName(version), "manifiesto.json")))
                return Error(StatusCodes.Status404NotFound, "version_no_encontrada", $"No hay versión {version}.");
            var cuerpo = await JsonNode.ParseAsync(solicitud.Body);
            Anotar(carpeta, "aprobaciones.jsonl", new JsonObject { ["version"] = version, ["modalidad"] = cuerpo?["modalidad"]?.DeepClone() });
            return Results.Json(new JsonObject { ["version"] = version, ["estado"] = "aprobada" });
        });

        actualizaciones.MapPost("{version}/reportes", async (string version, HttpRequest solicitud) =>
        {
            var cuerpo = await JsonNode.ParseAsync(solicitud.Body);
            Anotar(carpeta, "reportes.jsonl", new JsonObject
            {
                ["version"] = version,
                ["estado"] = cuerpo?["estado"]?.DeepClone(),
                ["error"] = cuerpo?["error"]?.DeepClone(),
            });
            return Results.NoContent();
        });
    }

    private static IResult Error(int estado, string codigo, string mensaje) =>
        Results.Json(new { codigo, mensaje }, statusCode: estado);

    /// <summary>The manifest inside each stored envelope (its datos, base64 JSON).</summary>
    private static IEnumerable<JsonNode> Manifiestos(string versiones) =>
        !Directory.Exists(versiones) ? [] :
        Directory.GetDirectories(versiones)
            .Select(d => Path.Combine(d, "manifiesto.json"))
            .Where(File.Exists)
            .Select(r => JsonNode.Parse(Convert.FromBase64String(JsonNode.Parse(File.ReadAllText(r))!["datos"]!.GetValue<string>()))!);

    private static int Comparar(string? a, string? b)
    {
        static int[] Partes(string? v) => (v ?? "").Split('.').Select(p => int.TryParse(p, out var n) ? n : 0).ToArray();
        var (x, y) = (Partes(a), Partes(b));
        for (var i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            var c = (i < x.Length ? x[i] : 0).CompareTo(i < y.Length ? y[i] : 0);
            if (c != 0) return c;
        }
        return 0;
    }

    private static readonly object Candado = new();

    private static void Anotar(string carpeta, string archivo, JsonObject registro)
    {
        registro["recibidoUtc"] = DateTimeOffset.UtcNow;
        lock (Candado)
            File.AppendAllText(Path.Combine(carpeta, archivo), registro.ToJsonString() + "\n", Encoding.UTF8);
    }

    private static IEnumerable<JsonNode> Leer(string carpeta, string archivo)
    {
        var ruta = Path.Combine(carpeta, archivo);
        return File.Exists(ruta) ? File.ReadAllLines(ruta).Where(l => l.Length > 0).Select(l => JsonNode.Parse(l)!) : [];
    }
}
