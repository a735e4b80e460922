using DescargaXML.Core.Dominio;
using DescargaXML.Core.Impuestos.Diot;
using DescargaXML.Core.Servicios;

namespace DescargaXML.Core.Contabilizacion;

/// <summary>
/// Resuelve el código de persona y los datos de padrón de un tercero al generar el archivo de pólizas.
/// </summary>
/// <remarks>
/// <para>
/// El código de persona se reutiliza cuando el RFC existe como persona activa en el padrón; en
/// cualquier otro caso se asigna uno nuevo con el plan de códigos.
/// </para>
/// <para>
/// El tipo de operación se toma primero del valor ya capturado, luego de las operaciones guardadas
/// en la captura del tercero y, en su defecto, se deriva de los regímenes de la contraparte. La tasa
/// de IVA se asume a partir de las tasas del tercero. Lo que no se puede derivar se informa en
/// <see cref="DatosPadronProveedor.Faltante"/>.
/// </para>
/// </remarks>
public static class DatosPadronTercero
{
    /// <summary>Falta el tipo de operación y los regímenes de la contraparte no lo determinan.</summary>
    public const string FaltanteTipoOperacion = "tipo de operación";

    /// <summary>Falta NUM. ID. FISCAL o la clave de país de un extranjero.</summary>
    public const string FaltanteDatosExtranjero = "datos del extranjero";

    /// <summary>Falta la razón social para dar de alta a la persona.</summary>
    public const string FaltanteRazonSocial = "razón social";

    /// <summary>No se pudo asumir la tasa del IVA pagado.</summary>
    public const string FaltanteTasaIva = "tasa de IVA";

    /// <summary>Largo del campo NOMBRE de la persona.</summary>
    public const int LargoNombre = 254;

    /// <summary>Largo del campo NOMBRE del extranjero.</summary>
    public const int LargoNombreExtranjero = 200;

    /// <summary>
    /// Arma los datos de padrón de un proveedor.
    /// </summary>
    /// <param name="rfc">RFC de la contraparte.</param>
    /// <param name="nombre">Razón social de referencia de la contraparte.</param>
    /// <param name="captura">Datos propios del tercero, o null si no se han capturado.</param>
    /// <param name="regimenes">Regímenes fiscales de la contraparte.</param>
    /// <param name="tasas">
    /// Tasas de IVA del tercero. Determinan qué columnas se marcan y cuál tasa se asume.
    /// </param>
    /// <param name="personas">Personas del padrón CONTPAQ i.</param>
    /// <param name="planPersonas">Generador del código de las personas nuevas.</param>
    /// <param name="tipoOperacionPasado">
    /// Tipo de operación ya conocido, si el área lo capturó. Se usa tal cual, sin intentar derivarlo.
    /// </param>
    /// <param name="codigoPostal">
    /// Código postal del proveedor, si ya se tiene. Debe ser numérico de 5 dígitos; cualquier otro
    /// valor se ignora.
    /// </param>
    /// <returns>
    /// Datos listos para armar el registro, o con <see cref="DatosPadronProveedor.Faltante"/> informado
    /// cuando falta algo que no se puede resolver solo.
    /// </returns>
    public static DatosPadronProveedor Proveedor(string rfc, string nombre,
        TerceroDiot? captura, IReadOnlyList<RegimenCfdi> regimenes, IReadOnlyList<TasaIvaVista> tasas,
        IReadOnlyList<PersonaPadron> personas, PlanCodigoPersona planPersonas,
        string? tipoOperacionPasado = null, string? codigoPostal = null)
    {
        var rfcN = NormalizarRfc(rfc);
        var nombreN = TextoContpaqi.Preparar(nombre, LargoNombre);
        // A type stored in the capture wins over one derived from the RFC, so a capture can
        // reclassify a counterparty.
        var tipo = captura?.Tipo ?? DeductorTerceroDiot.TipoTercero(rfcN);
        string? faltante = null;
        string? numIdFiscal = null;
        string? nombreExtranjero = null;
        string? isoPais = null;

        // Without a name nothing else is checked. Faltante reports only the first missing item, in
        // the order name, operation type, foreign data, rate.
        if (nombreN.Length == 0) faltante = FaltanteRazonSocial;

        if (faltante == null)
        {
            var (tipoOperacion, faltaTipo) = ResolverOperacion(tipoOperacionPasado, captura, tipo, regimenes);
            faltante = faltaTipo;

            if (faltante == null && tipo == TipoTerceroDiot.Extranjero)
            {
                numIdFiscal = Limpio(captura?.NumIdFiscal);
                isoPais = CatalogoDiot.Iso2DesdePais(captura?.Pais);
                // A captured foreign name wins; otherwise the reference name is reused, cut to 200
                // characters instead of 254.
                nombreExtranjero = TextoContpaqi.Preparar(captura?.NombreExtranjero ?? nombre, LargoNombreExtranjero);
                if (numIdFiscal == null || isoPais == null) faltante = FaltanteDatosExtranjero;
            }

            // La tasa se exige aun para una persona que se reutiliza.
            if (faltante == null && TasaAsumida(tasas) == null) faltante = FaltanteTasaIva;
            // This returns before ResolverPersona, so an incomplete record never draws a new code
            // from the plan.
            if (faltante != null) return Sin(rfcN, nombreN, tipo, faltante);

            var persona = ResolverPersona(rfcN, personas, planPersonas);

            return new DatosPadronProveedor(Rfc: rfcN, Nombre: nombreN, CodigoPersona: persona.Codigo,
                PersonaExistente: persona.Reusada, TipoTercero: tipo, TipoOperacion: tipoOperacion,
                IdFiscal: numIdFiscal, NombreExtranjero: nombreExtranjero, Pais: isoPais,
                TasaIva16: Tiene(tasas, TasaIvaPadron.Tasa16), TasaIva8: Tiene(tasas, TasaIvaPadron.Tasa8),
                TasaIva0: Tiene(tasas, TasaIvaPadron.Tasa0), TasaIvaExento: Tiene(tasas, TasaIvaPadron.Exento),
                TasaAsumida: TasaAsumida(tasas), Faltante: persona.Motivo,
                CodigoPostal: CodigoPostalValido(codigoPostal));
        }

        return Sin(rfcN, nombreN, tipo, faltante);
    }

    /// <summary>
    /// Arma los datos de padrón de un cliente.
    /// </summary>
    /// <param name="rfc">RFC del receptor.</param>
    /// <param name="nombre">Razón social de referencia del receptor.</param>
    /// <param name="codigoPostal">Código postal del receptor.</param>
    /// <param name="hoy">Fecha de alta de la persona.</param>
    /// <param name="personas">Personas del padrón CONTPAQ i.</param>
    /// <param name="planPersonas">Generador del código de las personas nuevas.</param>
    public static DatosPadronCliente Cliente(string rfc, string nombre, string codigoPostal, DateTime hoy,
        IReadOnlyList<PersonaPadron> personas, PlanCodigoPersona planPersonas)
    {
        var rfcN = NormalizarRfc(rfc);
        var nombreN = TextoContpaqi.Preparar(nombre, LargoNombre);
        var posN = CodigoPostalValido(codigoPostal);

        // Only a missing name blocks a customer. An invalid postal code stays null, and no code is
        // drawn from the plan.
        if (nombreN.Length == 0)
            return new(rfcN, "", null, false, posN, hoy.Date, FaltanteRazonSocial);

        var persona = ResolverPersona(rfcN, personas, planPersonas);

        return new(rfcN, nombreN, persona.Codigo, persona.Reusada, posN, hoy.Date, persona.Motivo);
    }

    /// <summary>
    /// Acepta un código postal sólo si son 5 dígitos; cualquier otro valor se ignora.
    /// </summary>
    internal static string? CodigoPostalValido(string? codigoPostal)
    {
        var posN = (codigoPostal ?? "").Trim();

        // For example, " 01234 " gives "01234", while "1234" or "0123A" give null.
        return posN.Length == 5 && posN.All(char.IsAsciiDigit) ? posN : null;
    }

    /// <remarks>
    /// Lo capturado se usa tal cual. Si los regímenes llevan a tipos de operación distintos, falta el
    /// tipo de operación.
    /// </remarks>
    private static (string? TipoOperacion, string? Faltante) ResolverOperacion(string? pasada,
        TerceroDiot? captura, TipoTerceroDiot tipo, IReadOnlyList<RegimenCfdi> regimenes)
    {
        // A passed value is only trimmed, not checked, and it overrides both the capture and the
        // regimes.
        if (!string.IsNullOrWhiteSpace(pasada)) return (pasada.Trim(), null);
        if (regimenes.Count == 0) return (null, FaltanteTipoOperacion);

        var distintos = regimenes.Select(r =>
        {
            // A null regime counts as empty, and an empty regime reaches the deductor as null.
            var regimen = (r.Regimen ?? "").Trim();

            // A captured operation is matched on the trimmed regime with an exact, case-sensitive
            // comparison, and the first match wins. Regimes without a match fall back to
            // derivation.
            return captura?.Operaciones
                    .FirstOrDefault(o => o.RegimenFiscal.Trim() == regimen)?.TipoOperacion
                ?? DeductorTerceroDiot.TipoOperacion(tipo, regimen.Length == 0 ? null : regimen, r.ConRetencionIsr);
        }).Distinct(StringComparer.Ordinal).ToList();

        // For example, two regimes that both give A resolve to A. If they give A and B, the type
        // is reported as missing.
        return distintos.Count != 1 ? (null, FaltanteTipoOperacion) : (distintos[0], null);
    }

    private sealed record ResultadoPersona(string Codigo, bool Reusada, string? Motivo);

    /// <remarks>
    /// Sólo se reutiliza una persona activa con el mismo RFC; si hay varias, la de mayor Id.
    /// </remarks>
    private static ResultadoPersona ResolverPersona(string rfcN, IReadOnlyList<PersonaPadron> personas,
        PlanCodigoPersona plan)
    {
        // Both sides are normalized, so " abc " in the register matches "ABC". Records that are
        // marked Baja or have no RFC are never reused.
        var existente = personas
            .Where(p => !p.Baja && p.Rfc != null && NormalizarRfc(p.Rfc) == rfcN)
            .OrderByDescending(p => p.Id)
            .FirstOrDefault();

        // A reused person has a null Motivo; only new codes carry the plan's reason.
        if (existente != null) return new(existente.Codigo.Trim(), true, null);

        var alta = plan.Siguiente();

        return new(alta.Codigo, false, alta.Motivo);
    }

    /// <remarks>
    /// Se asume la tasa con mayor base; en empate, la primera en el orden 16 %, 8 %, 0 %, exento.
    /// </remarks>
    private static string? TasaAsumida(IReadOnlyList<TasaIvaVista> tasas)
    {
        TasaIvaPadron? tasa = null;
        var mayor = 0m;

        foreach (var t in new[] { TasaIvaPadron.Tasa16, TasaIvaPadron.Tasa8, TasaIvaPadron.Tasa0, TasaIvaPadron.Exento })
        {
            var v = tasas.Where(v => v.Tasa == t).ToList();

            if (v.Count == 0) continue;

            var b = v.Sum(v => v.Base);

            // With a null start the first rate present is taken even with a zero base. The strict
            // > keeps the earlier rate on a tie. For example, 16 % with 100 and 0 % with 100 gives
            // 16 %, while 8 % with 50 and 0 % with 80 gives 0 %.
            if (tasa is null || b > mayor)
            {
                tasa = t;
                mayor = b;
            }
        }

        // This is the code written for each rate. With no rates the result is null, which the
        // caller reports as a missing rate.
        return tasa switch
        {
            TasaIvaPadron.Tasa16 => "7",
            TasaIvaPadron.Tasa8 => "9",
            TasaIvaPadron.Tasa0 => "3",
            TasaIvaPadron.Exento => "4",
            _ => null
        };
    }

    /// <summary>
    /// An incomplete provider carries no code, and every rate flag is false, even when rates were
    /// given.
    /// </summary>
    private static DatosPadronProveedor Sin(string rfc, string nombre, TipoTerceroDiot tipo, string faltante)
        => new(rfc, nombre, null, false, tipo, null, null, null, null,
            false, false, false, false, null, faltante, null);

    private static bool Tiene(IReadOnlyList<TasaIvaVista> tasas, TasaIvaPadron tasa) => tasas.Any(t => t.Tasa == tasa);

    /// <summary>
    /// A null RFC becomes an empty string, so it never throws.
    /// </summary>
    private static string NormalizarRfc(string rfc) => (rfc ?? "").Trim().ToUpperInvariant();

    private static string? Limpio(string? texto) => string.IsNullOrWhiteSpace(texto) ? null : texto.Trim();
}
