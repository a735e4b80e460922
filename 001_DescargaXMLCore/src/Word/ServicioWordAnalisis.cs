using System.Security.Cryptography;
using System.Text;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Mcp;
using DescargaXML.Core.Reportes;
using Microsoft.Extensions.Caching.Memory;
namespace DescargaXML.Core.Word;

/// <summary>
/// El Word es la última milla del análisis: el contador ya ve los números, los ajustes y
/// conversa, y esto convierte TODO a un entregable institucional que queda adjunto en el
/// expediente. Armarlo vuelve a leer la contabilidad en vez de confiar en un JSON que viaja
/// por el navegador: si las cifras de la base cambiaron desde el análisis, el
/// documento lo dice y trae las frescas. No inventa niveles ni precisiones: usa los mismos
/// motores que ya dicen la verdad del SAT.
/// </summary>
public sealed class ServicioWordAnalisis
{
    /// <summary>Aviso exacto cuando la contabilidad cambió entre el análisis y la descarga.</summary>
    public const string AvisoCifrasCambiadas = "Las cifras de la contabilidad cambiaron desde que la IA escribió el análisis. Este documento trae las cifras actuales; los textos pueden no coincidir con ellas y conviene revisarlos.";

    /// <summary>Tope de caracteres por texto libre; la IA redacta solo unos pocos miles.</summary>
    public const int MaximoTexto = 20_000;

    /// <summary>Tope agregado de todos los textos juntos.</summary>
    public const int MaximoTextoTotal = 200_000;

    /// <summary>Vigencia del enlace de descarga; coincide con el botón mientras se conversa.</summary>
    public static readonly TimeSpan Vigencia = TimeSpan.FromHours(24);

    /// <summary>Enlaces que puede mantener vivos simultáneamente cada usuario; el ciclo
    /// rehacer→validar→corregir de la IA puede preparar varios en una misma conversación.</summary>
    public const int MaximoEnlacesPorUsuario = 20;

    private readonly EstadosFinancieros _estados;
    private readonly RevisionContable _revision;
    private readonly FachadaSituacionFiscalMcp _situacion;
    private readonly ValidadorAjustesAnalisis _validador;
    private readonly IMemoryCache _cache;
    private readonly FormatoAnalisisDespacho _formato;
    private readonly TimeProvider _reloj;

    public ServicioWordAnalisis(
        EstadosFinancieros estados, RevisionContable revision, FachadaSituacionFiscalMcp situacion,
        ValidadorAjustesAnalisis validador, IMemoryCache cache, FormatoAnalisisDespacho formato,
        TimeProvider reloj)
    {
        _estados = estados;
        _revision = revision;
        _situacion = situacion;
        _validador = validador;
        _cache = cache;
        _formato = formato;
        _reloj = reloj;
    }

    /// <summary>
    /// Huella de las cifras LEÍDAS y mostradas en los estados (balance y P&G, actual y
    /// comparativa) en los dos cortes. Si entre el análisis y la descarga cambia la
    /// contabilidad, la huella cambia y el documento lo dice.
    /// </summary>
    public static string HuellaDe(ResultadoEstadosFinancieros e)
    {
        var sb = new StringBuilder();
        void Cifra(Cifra c)
        {
            // InvariantCulture keeps the fingerprint independent of server culture, so 1234.5
            // always becomes "1234.50" and never "1234,50". Otherwise the same figures could hash
            // differently between preparation and download.
            sb.Append(c.Actual.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).Append('/');
            // A missing comparative is written as "-" rather than "0.00", so a column that
            // disappears changes the fingerprint even if it was zero.
            sb.Append((c.Comparativo?.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)) ?? "-").Append(';');
        }
        void Tabla(string nombre, IReadOnlyList<SeccionFinanciera>? secciones, IReadOnlyList<TotalFinanciero>? totales)
        {
            sb.Append(nombre).Append('|');
            foreach (var sec in secciones ?? Array.Empty<SeccionFinanciera>())
            {
                sb.Append(sec.Rubro).Append(':'); Cifra(sec.Total);
                foreach (var r in sec.Renglones) { sb.Append(r.Codigo).Append('='); Cifra(r.Importe); }
            }
            foreach (var t in totales ?? Array.Empty<TotalFinanciero>())
            { sb.Append(t.Clave).Append('='); Cifra(t.Importe); }
            sb.Append('\n');
        }
        Tabla("balance", e.Balance?.Secciones, e.Balance?.Totales);
        Tabla("periodo", e.ResultadosPeriodo?.Secciones, e.ResultadosPeriodo?.Totales);
        Tabla("acumulado", e.ResultadosAcumulado?.Secciones, e.ResultadosAcumulado?.Totales);
        // Only the fingerprint is stored in the entry. It is 64 uppercase hex characters and is
        // compared as text in ArmarAsync.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
    }

    /// <summary>Clave de caché del enlace; la vigilan los extremos de la herramienta y de la descarga.</summary>
    public static string ClaveCache(string token) => "word-analisis:" + token;

    /// <summary>Índice con los enlaces vivos del usuario (varios por conversación).</summary>
    private static string ClaveIndiceUsuario(int usuarioId) => "word-analisis-usuario:" + usuarioId;

    /// <summary>
    /// Tope de tamaño por texto libre antes de guardarlos en caché: un token enorme
    /// no puede reventar la memoria (el resto de las herramientas le cuelga caps de entrada).
    /// </summary>
    public static string? ExcedeLimites(
        NarrativaAnalisis n, IReadOnlyList<NotaContador> notas, IReadOnlyList<AjusteSolicitado> ajustes)
    {
        // Null texts stay in the list and count as length zero. Questions, note texts, note
        // references and adjustment reasons all count toward the limits.
        var textos = new string?[] { n.Resumen, n.SituacionFiscal, n.EstadosFinancieros, n.Razones,
            n.CalidadInformacion, n.AjustesYNotas }.Concat(n.Preguntas)
            .Concat(notas.Select(x => x.Texto)).Concat(notas.Select(x => x.Referencia))
            .Concat(ajustes.Select(a => a.Motivo)).ToList();
        if (textos.Any(t => t is not null && t.Length > MaximoTexto))
            return $"Cada texto puede tener hasta {MaximoTexto} caracteres.";
        // The sum is taken as long so that many long texts cannot overflow int before the
        // comparison.
        if (textos.Sum(t => (long)(t?.Length ?? 0)) > MaximoTextoTotal)
            return $"Entre todos los textos puede haber hasta {MaximoTextoTotal} caracteres.";
        // Counts are checked only after lengths, so an input failing both rules gets the length
        // message.
        if (n.Preguntas.Count > 50) return "Hasta 50 preguntas.";
        if (notas.Count > 100) return "Hasta 100 notas del contador.";
        if (ajustes.Count > 50 || ajustes.Any(a => a.Lineas.Count > 50))
            return "Hasta 50 ajustes de hasta 50 líneas cada uno.";
        return null;
    }

    /// <summary>
    /// Registra el token en el índice del usuario; si rebasa el tope, el enlace más
    /// antiguo se expulsa (su caché también) — acota la memoria.
    /// </summary>
    private void RegistrarEnlace(int usuarioId, string token)
    {
        // Every registration for a user shares this same list instance while it stays cached. The
        // lock on it serializes concurrent preparations for that user.
        var indice = _cache.GetOrCreate(ClaveIndiceUsuario(usuarioId), e =>
        {
            e.AbsoluteExpirationRelativeToNow = Vigencia;
            return new List<string>();
        })!;
        lock (indice)
        {
            // Tokens whose entries have expired or been evicted are dropped first, so they don't
            // take up any of the 20 slots.
            indice.RemoveAll(t => !_cache.TryGetValue(ClaveCache(t), out _));
            indice.Add(token);
            // Tokens are appended, so index 0 is always the oldest. Example: adding the 21st live
            // token removes the first one and its cached entry.
            while (indice.Count > MaximoEnlacesPorUsuario)
            {
                _cache.Remove(ClaveCache(indice[0]));
                indice.RemoveAt(0);
            }
        }
        // Re-setting the index renews its 24 h from the latest registration, so it never expires
        // before the newest link it lists.
        _cache.Set(ClaveIndiceUsuario(usuarioId), indice, Vigencia);
    }

    /// <summary>
    /// 16 random bytes give 24 base64 characters ending in "=="; trimming leaves 22. Swapping + and
    /// / makes the token URL-safe.
    /// </summary>
    public static string NuevoToken()
        => Convert.ToBase64String(RandomNumberGenerator.GetBytes(16))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// This must match NuevoToken exactly: 22 characters from the URL-safe alphabet.
    /// </summary>
    public static bool EsTokenValido(string? token)
        => token is { Length: 22 } && token.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>
    /// Malformed tokens are rejected before the cache is touched. An expired or evicted token also
    /// yields null.
    /// </summary>
    public EntradaWordAnalisis? Buscar(string? token)
        => EsTokenValido(token) && _cache.TryGetValue(ClaveCache(token!), out EntradaWordAnalisis? entrada)
            ? entrada
            : null;

    /// <summary>
    /// Comprueba los ajustes contra el catálogo de la empresa y guarda la entrada con vigencia de 24 h.
    /// </summary>
    public async Task<ResultadoPreparacionWord> PrepararAsync(
        Empresa empresa, int usuarioId, ParametrosWordAnalisis p,
        NarrativaAnalisis narrativa, IReadOnlyList<NotaContador> notas,
        IReadOnlyList<AjusteSolicitado> ajustes, CancellationToken ct)
    {
        static ResultadoPreparacionWord Negativo(string motivo)
            => new(null, null, [$"No se generó el Word. {motivo}"], Array.Empty<AjustePropuesto>());

        // Size limits are checked before any accounting is read, so oversized input costs no
        // database work.
        if (ExcedeLimites(narrativa, notas, ajustes) is { } excede) return Negativo(excede);

        // Se leen las cifras ANTES de validar: si la base NO tiene cifras, el mensaje real
        // (cat. 052 faltante, carga incompleta, sin CFDI) debe llegarle a la IA y no el
        // genérico de «catálogo incompleto». Valida exactamente la base que se leyó.
        var estados = await _estados.GenerarAsync(empresa, usuarioId,
            new SolicitudEstadosFinancieros(p.Rango, p.Comparativo, p.RangoComparativo, p.Base, true), ct);
        if (!estados.TieneCifras)
        {
            string mensaje = estados.Mensaje ?? "No hay cifras de la contabilidad para ese periodo.";
            if (estados.BasesParaElegir.Count > 0)
                mensaje += " Vuelve a pedirlo con baseAlias: "
                    + string.Join(", ", estados.BasesParaElegir.Select(b => b.Alias)) + ".";
            return Negativo(mensaje);
        }

        // Adjustments are validated against the base that was actually read, which may differ from
        // the one requested in p.Base.
        var validacion = await _validador.ValidarAsync(estados.BaseUsada, ajustes, ct);
        if (!validacion.Ok)
            return new ResultadoPreparacionWord(null, null,
                ["No se generó el Word: hay ajustes que no son válidos.", .. validacion.Errores],
                Array.Empty<AjustePropuesto>());

        // The returned expiry comes from the injected clock. The cache itself expires the entry
        // Vigencia after Set.
        var expiraEn = _reloj.GetUtcNow().UtcDateTime + Vigencia;
        var token = NuevoToken();
        // What is stored are the validated adjustments, not the ones requested, plus the
        // fingerprint of the figures the analysis saw.
        _cache.Set(ClaveCache(token), new EntradaWordAnalisis(
            usuarioId, empresa.Id, p, narrativa, notas, validacion.Ajustes, HuellaDe(estados), expiraEn), Vigencia);
        RegistrarEnlace(usuarioId, token);

        return new ResultadoPreparacionWord(token, expiraEn, Array.Empty<string>(), validacion.Ajustes);
    }

    /// <summary>
    /// Arma el documento vigente con la contabilidad de hoy y el aviso si cambió respecto al análisis.
    /// </summary>
    public async Task<DocumentoWordAnalisis> ArmarAsync(Empresa empresa, EntradaWordAnalisis entrada, CancellationToken ct)
    {
        var p = entrada.Parametros;
        // The name depends only on RFC and period end, so every download of the same period gets
        // the same file name.
        var nombre = $"Analisis-{empresa.Rfc}-{p.Rango.HastaTexto}.docx";

        // Cifras frescas de la base: balance fiscal + P&G del periodo + estado de resultados.
        var estados = await _estados.GenerarAsync(empresa, entrada.UsuarioId,
            new SolicitudEstadosFinancieros(p.Rango, p.Comparativo, p.RangoComparativo, p.Base, true), ct);
        // With no figures there is no document content. The name is still returned together with
        // the reason.
        if (!estados.TieneCifras)
            return new DocumentoWordAnalisis(null, nombre, false,
                "No se pudo leer la contabilidad para armar el Word. "
                + (estados.Mensaje ?? "Revisa la sección Contabilidad de la empresa."));

        // The review is attached only when it reports Revisada; otherwise the document goes
        // without it.
        var rev = await _revision.RevisarAsync(empresa, entrada.UsuarioId, p.Rango, p.Base, ct, true);

        // Si el rango cabe en un año, se descarta lo que quedó en caché del cruce bajo la
        // clave del rango exacto, para que esa clave se consulte de cero la próxima vez.
        if (p.Rango.Meses <= 12)
            _cache.Remove(CruceContable.ClaveCache(entrada.UsuarioId, empresa.Id,
                new RangoCruce(p.Rango.AnioDesde, p.Rango.MesDesde, p.Rango.AnioHasta, p.Rango.MesHasta)));

        // La situación fiscal del periodo del estado de resultados, con su aviso de cruce.
        var situacion = await _situacion.ConsultarAsync(entrada.UsuarioId, empresa.Id, p.Rango, ct, int.MaxValue);

        // The fingerprint taken at preparation is compared with today's. Any difference in figures
        // or structure sets the warning.
        var cambiaron = HuellaDe(estados) != entrada.Huella;

        var datos = new DatosAnalisisWord
        {
            EmpresaNombre = empresa.RazonSocial,
            EmpresaRfc = empresa.Rfc,
            Rango = p.Rango,
            BaseContable = estados.BaseUsada, // la base REAL leída, no la del parámetro
            Situacion = situacion,
            Estados = estados,
            Revision = rev.Revisada ? rev : null,
            AvisoCruce = situacion?.AvisoCruce,
            Narrativa = entrada.Narrativa,
            Notas = entrada.Notas,
            Ajustes = entrada.Ajustes,
            AvisoCifrasCambiadas = cambiaron ? AvisoCifrasCambiadas : null,
        };
        var plantilla = await _formato.LeerAsync(ct);
        return new DocumentoWordAnalisis(GeneradorWordAnalisis.Generar(datos, plantilla), nombre, cambiaron, null);
    }
}

/// <summary>
/// Una línea de ajuste tal como la pasó la IA: cuenta y montos.
/// </summary>
public sealed record LineaAjusteSolicitada(string Cuenta, decimal Cargo, decimal Abono);

/// <summary>
/// Un ajuste tal como lo pasó la IA, sin confiar en nada.
/// </summary>
public sealed record AjusteSolicitado(string Motivo, IReadOnlyList<LineaAjusteSolicitada> Lineas);

/// <summary>Resultado de revalidar los ajustes: ajustes limpios o errores para devolverle a la IA.</summary>
public sealed record ResultadoValidacionAjustes(
    IReadOnlyList<AjustePropuesto> Ajustes, IReadOnlyList<string> Errores)
{
    /// <summary>
    /// Ok depends only on the absence of errors; an empty adjustment list is valid.
    /// </summary>
    public bool Ok => Errores.Count == 0;
}
