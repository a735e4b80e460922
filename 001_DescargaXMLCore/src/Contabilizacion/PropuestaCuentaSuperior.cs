using DescargaXML.Core.Servicios;

namespace DescargaXML.Core.Contabilizacion;

/// <summary>
/// Qué cuenta de última capa propone el puente de alta al crear un tercero
/// nuevo. Es pura: el invocador
/// resuelve antes el papel del tercero, el sistema de cuentas de su moneda,
/// la moneda SAT y el código parecido del clon sugerido, y le pasa el catálogo
/// de su cliente. Así el comportamiento (los defaults se proponen pero no se
/// bloquean) queda probado sin base de datos.
/// </summary>
public static class PropuestaCuentaSuperior
{
    /// <summary>Etiqueta del faltante que recibe el aviso del puente.</summary>
    public const string FaltanteCuentaSuperior = "cuenta superior";

    /// <summary>
    /// Meses que se miran hacia atrás al decidir el sistema de una moneda
    /// (criterio heurístico, no constante del algoritmo).
    /// </summary>
    private const int MesesVentana = 12;

    /// <summary>
    /// Propone la cuenta superior para un tercero de papel <paramref name="papel"/>.
    /// <para>
    /// <b>Códigos.</b> La cuenta propuesta es siempre una capa existente del
    /// catálogo: se respeta primero el código parecido del clon si su moneda
    /// coincide con la del documento; si no, se elige la del grupo preferido del
    /// papel, de moneda congruente con la del documento y con más hijas recientes.
    /// </para>
    /// </summary>
    /// <param name="catalogo">Catálogo BV SAT de la estructura del cliente.</param>
    /// <param name="papel">Por qué lado se da de alta el tercero.</param>
    /// <param name="monedaSat">Moneda SAT del documento que lo originó, si se conoce.</param>
    /// <param name="codigoSuperiorParecido">
    /// Código de la cuenta superior del clon sugerido cuando la moneda es igual.
    /// <c>null</c> o vacío = no hay parecido vigente.
    /// </param>
    /// <param name="hoy">
    /// Fecha de referencia de la ventana de uso. Se inyecta para que el
    /// comportamiento no dependa del reloj.
    /// </param>
    /// <param name="estructura">
    /// Estructura del <em>cliente</em>. Fija el formato de la subcuenta con que
    /// el puente abre el tercero.
    /// </param>
    /// <param name="codigosRegistrados">Subcuentas ya registradas en el diario del cliente.</param>
    public static ResultadoPropuestaCuentaSuperior Proponer(
        IReadOnlyList<CuentaCatalogoContable> catalogo,
        PapelAltaTercero papel,
        string? monedaSat,
        string? codigoSuperiorParecido,
        DateTime hoy,
        string? estructura = null,
        IEnumerable<string>? codigosRegistrados = null)
    {
        var grupos = papel == PapelAltaTercero.Cliente ? new[] { "105" } : new[] { "201", "202", "205" };
        // This list is materialized once because every layer reads it.
        var registradas = codigosRegistrados?.ToList() ?? [];

        // Retired and other-role children stay in these groups, so they still take code slots in
        // the new-subaccount plan.
        var hijasPorSuperior = catalogo
            .Where(c => c.IdCuentaSuperior is not null)
            .GroupBy(c => c.IdCuentaSuperior!.Value)
            .ToDictionary(g => g.Key, g => g.ToList());

        var candidatas = new List<Candidata>();
        // Only non-postable, active accounts can be parents. A layer without postable children of
        // the role is skipped, so it can be neither suggested nor listed.
        foreach (var capa in catalogo.Where(c => !c.Afectable && !c.EsBaja))
        {
            if (!hijasPorSuperior.TryGetValue(capa.IdCuenta, out var hijas))
                continue;

            var de_papel = hijas
                .Where(h => h.Afectable && EsDelPapel(h.CodigoAgrupador, grupos))
                .ToList();
            if (de_papel.Count == 0)
                continue;

            // Substring is safe because EsDelPapel kept only codes starting with a three-character
            // group. The layer's group is its most frequent prefix, with ties going to the lower
            // code: two 201 children and two 205 children give "201".
            var grupoReciente = de_papel
                .GroupBy(h => h.CodigoAgrupador.Substring(0, 3))
                .OrderByDescending(g => g.Count())
                .ThenBy(g => g.Key, StringComparer.Ordinal)
                .First().Key;

            var monedaDominante = MonedaDominante(de_papel.Select(h => h.MonedaSat));
            // The window includes both ends, e.g. for hoy = 15 Mar it runs from 15 Mar of the
            // previous year. Children with no date or with a date after hoy are not counted.
            var hijasRecientes = de_papel.Count(h =>
                h.FechaRegistro is { } f && f.Date >= hoy.Date.AddMonths(-MesesVentana) && f.Date <= hoy.Date);

            // Todas las hijas de la capa fijan los lugares libres de una subcuenta nueva.
            var codigo_nuevo = PlanCodigoSubcuenta.Para(
                capa.Codigo, estructura, hijas.Select(h => h.Codigo), registradas);

            candidatas.Add(new Candidata(new CandidataCuentaSuperior(
                capa.Codigo, capa.Nombre, grupoReciente, monedaDominante,
                codigo_nuevo.LugaresLibres), hijasRecientes));
        }

        // Ordinal order keeps the listing the same between runs.
        var orden = candidatas
            .OrderBy(c => c.Cuenta.Codigo, StringComparer.Ordinal)
            .Select(c => c.Cuenta)
            .ToList();

        CandidataCuentaSuperior? sugerida = null;
        var origen = OrigenCuentaSuperior.Ninguna;

        var parecido = (codigoSuperiorParecido ?? "").Trim();
        if (parecido.Length > 0)
        {
            var codigo = orden.FirstOrDefault(c => c.Codigo == parecido);
            // Igual never matches when either currency is missing, so without monedaSat the
            // similar record's parent is ignored. The code is compared exactly after trimming.
            if (codigo is not null && Igual(codigo.MonedaSat, monedaSat))
            {
                sugerida = codigo;
                origen = OrigenCuentaSuperior.Parecido;
            }
        }

        if (sugerida is null)
        {
            // Misma moneda que el documento y el grupo preferido del papel; gana
            // la de más hijas recientes y, ante un empate, el código.
            var grupo_preferido = papel == PapelAltaTercero.Cliente ? "105" : "201";
            // Only layers whose majority group is 105 (customers) or 201 (everyone else) compete,
            // so a layer made up mostly of 202 or 205 children is listed but never auto-suggested.
            // A missing document currency leaves nothing here.
            var ganadora = candidatas
                .Where(c => c.Cuenta.Grupo == grupo_preferido && Igual(c.Cuenta.MonedaSat, monedaSat))
                .OrderByDescending(c => c.HijasRecientes)
                .ThenBy(c => c.Cuenta.Codigo, StringComparer.Ordinal)
                .FirstOrDefault();

            if (ganadora is not null)
            {
                sugerida = ganadora.Cuenta;
                origen = OrigenCuentaSuperior.PorMoneda;
            }
        }

        // The missing-item label is set exactly when there is no suggestion. The full list is
        // returned either way.
        return new ResultadoPropuestaCuentaSuperior(
            sugerida,
            origen,
            sugerida is null ? FaltanteCuentaSuperior : null,
            orden);
    }

    /// <summary>La agrupadora del papel: 105 para clientes, 201/202/205 para el resto.</summary>
    private static bool EsDelPapel(string? agrupador, IEnumerable<string> grupos) =>
        agrupador is not null && grupos.Any(g => agrupador.StartsWith(g, StringComparison.Ordinal));

    /// <summary>
    /// Moneda más frecuente; el código SAT entra por orden ordinal solo para que
    /// el resultado repita entre corridas cuando hay empate exacto.
    /// </summary>
    private static string? MonedaDominante(IEnumerable<string?> monedas) =>
        monedas.Where(m => !string.IsNullOrWhiteSpace(m))
               .Select(m => m!.Trim().ToUpperInvariant())
               .GroupBy(m => m, StringComparer.Ordinal)
               .OrderByDescending(g => g.Count())
               .ThenBy(g => g.Key, StringComparer.Ordinal)
               .Select(g => g.Key)
               .FirstOrDefault();

    /// <summary>
    /// Comparación de códigos SAT. Sin moneda no se afirma igualdad: con monedas
    /// distintas la cuenta no es la del documento.
    /// </summary>
    private static bool Igual(string? a, string? b) =>
        !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b)
        && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    private sealed record Candidata(CandidataCuentaSuperior Cuenta, int HijasRecientes);
}
