namespace DescargaXML.Core.Impuestos.Iva;

using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Aplica las decisiones de IVA: al clic individual de la factura y al seleccionar renglones y
/// aplicar un cambio de serie.
///
/// • La inclusión se aplica al CFDI de cada renglón.
/// • El destino, el porcentaje, el fuera del factor y el tratamiento se aplican al CFDI del
///   renglón, salvo en las Notas de Crédito PPD (movimientos "P"), donde van a los CFDIs de la
///   factura padre, buscados por su UUID.
/// </summary>
public sealed class AplicadorDecisionesIva
{
    private readonly AppDbContext _db;
    private readonly ServicioDecisionesIva _decisiones;

    public AplicadorDecisionesIva(AppDbContext db, ServicioDecisionesIva decisiones)
    {
        _db = db;
        _decisiones = decisiones;
    }

    /// <summary>
    /// Una factura por clic individual. <paramref name="cfdiId"/> es el CFDI del renglón
    /// que se ve; <paramref name="uuidFactura"/> el UUID de su factura (<see cref="RenglonIva.UuidFactura"/>).
    /// La inclusión se aplica al CFDI que se ve; el resto del cambio, al CFDI que da el UUID, o al
    /// que se ve si no hay UUID.
    /// </summary>
    /// <returns>Cambios persistidos y si la factura no se pudo identificar.</returns>
    public async Task<ResultadoDecisionIva> DecisionAsync(int empresaId, int anio, int mes,
        int cfdiId, string uuidFactura,
        bool? incluir, DestinoIva? destino, decimal? porcentaje, bool? fueraDelFactor,
        string? tratamiento, int? usuarioId, CancellationToken ct)
    {
        int cambios = 0;

        // Inclusion always targets the visible row's CFDI, never the parent, so it runs before the
        // parent lookup.
        if (incluir != null)
            cambios += await _decisiones.AplicarAsync(empresaId, anio, mes, [cfdiId],
                new CambioDecisionIva(incluir, null, null, null, null, false, null), usuarioId, ct);

        var demas = ArmarCambio(destino, porcentaje, fueraDelFactor, tratamiento);
        if (demas == null)
            return new ResultadoDecisionIva(cambios, FacturaNoDescargada: false);

        // A blank UUID sends the change to the visible CFDI itself. Otherwise a UUID with no CFDI
        // in this company becomes 0.
        int id = string.IsNullOrWhiteSpace(uuidFactura)
            ? cfdiId
            : (await IdPorUuidAsync(empresaId, uuidFactura, ct)).GetValueOrDefault();

        // Any inclusion change was already saved above, so its count is still returned when the
        // invoice cannot be identified.
        if (id == 0)
            return new ResultadoDecisionIva(cambios, FacturaNoDescargada: true);

        cambios += await _decisiones.AplicarAsync(empresaId, anio, mes, [id], demas, usuarioId, ct);
        return new ResultadoDecisionIva(cambios, FacturaNoDescargada: false);
    }

    /// <summary>
    /// Un cambio de serie sobre los renglones MARCADOS. La inclusión va al CFDI de cada renglón;
    /// el resto del cambio, al CFDI de cada renglón que no es PPD y a todos los CFDIs de la factura
    /// padre de cada PPD.
    /// </summary>
    public async Task<ResultadoMasivoIva> MasivoAsync(int empresaId, int anio, int mes,
        IReadOnlyList<RenglonIva> renglones,
        bool? incluir, DestinoIva? destino, decimal? porcentaje, bool? fueraDelFactor,
        string? tratamiento, int? usuarioId, CancellationToken ct)
    {
        var demas = ArmarCambio(destino, porcentaje, fueraDelFactor, tratamiento);

        // This check comes first, so an empty selection with no chosen change reports
        // SinCambioElegido.
        if (incluir == null && demas == null)
            return new ResultadoMasivoIva(EstadoMasivoIva.SinCambioElegido, 0);

        if (renglones.Count == 0)
            return new ResultadoMasivoIva(EstadoMasivoIva.SinRenglones, 0);

        int cambiados = 0;

        if (incluir != null)
            cambiados += await _decisiones.AplicarAsync(empresaId, anio, mes,
                renglones.Select(r => r.CfdiId).Distinct().ToList(),
                new CambioDecisionIva(incluir, null, null, null, null, false, null), usuarioId, ct);

        if (demas != null)
        {
            List<int> ids = await IdsParaDemasAsync(empresaId, renglones, ct);

            // The list is empty when every row is "P" with no UUID or with no parent found, and
            // then nothing is applied.
            if (ids.Count > 0)
                cambiados += await _decisiones.AplicarAsync(empresaId, anio, mes, ids, demas, usuarioId, ct);
        }

        return new ResultadoMasivoIva(EstadoMasivoIva.Aplicado, cambiados);
    }

    /// <summary>Con destino <see cref="DestinoIva.Porcentaje"/>, exige un porcentaje entre 0 y 100.</summary>
    public static void ValidarPorcentaje(DestinoIva? destino, decimal? porcentaje)
    {
        // Both bounds are inclusive, so 0 and 100 pass and 100.01 throws. A null percentage fails
        // only with destination Porcentaje.
        if (destino == DestinoIva.Porcentaje && (porcentaje is not { } p || p < 0m || p > 100m))
            throw new InvalidOperationException("El porcentaje debe estar entre 0 y 100.");
    }

    /// <summary>
    /// Convierte un destino/porcentaje/fuera-del-factor/tratamiento en el <see cref="CambioDecisionIva"/>
    /// que persiste <see cref="ServicioDecisionesIva"/>; <c>null</c> si no hay nada que cambiar.
    /// El tratamiento «sugerida» se marca como sugerido y no como tratamiento elegido.
    /// </summary>
    private static CambioDecisionIva? ArmarCambio(DestinoIva? destino, decimal? porcentaje,
        bool? fueraDelFactor, string? tratamiento)
    {
        // "sugerida" is checked before parsing. It sets the suggested flag and leaves the chosen
        // treatment null.
        bool sugerido = string.Equals(tratamiento, "sugerida", StringComparison.OrdinalIgnoreCase);

        // A null or unrecognised treatment yields null and is ignored rather than rejected.
        TratamientoNotaPpd? trato = sugerido || !Enum.TryParse(tratamiento, ignoreCase: true, out TratamientoNotaPpd t)
            ? null : t;

        if (destino == null && porcentaje == null && fueraDelFactor == null && !sugerido
            && trato == null)
            return null;

        return new CambioDecisionIva(null, destino, porcentaje, fueraDelFactor, trato, sugerido, null);
    }

    private async Task<int?> IdPorUuidAsync(int empresaId, string uuid, CancellationToken ct)
        => await _db.Cfdis.AsNoTracking()
            .Where(c => c.EmpresaId == empresaId && c.Uuid == uuid)
            .Select(c => (int?)c.Id)
            .FirstOrDefaultAsync(ct);

    private async Task<List<int>> IdsParaDemasAsync(int empresaId,
        IReadOnlyList<RenglonIva> renglones, CancellationToken ct)
    {
        // Rows of type "P" never receive the change on their own CFDI. A "P" row with a blank
        // UuidFactura adds nothing at all.
        var ids = renglones.Where(r => r.Tipo != "P").Select(r => r.CfdiId).ToList();

        var uuids = renglones
            .Where(r => r.Tipo == "P" && !string.IsNullOrWhiteSpace(r.UuidFactura))
            .Select(r => r.UuidFactura).Distinct().ToList();

        if (uuids.Count > 0)
        {
            // Every CFDI of the company carrying a parent UUID is included, not just the first.
            ids.AddRange(await _db.Cfdis.AsNoTracking()
                .Where(c => c.EmpresaId == empresaId && uuids.Contains(c.Uuid))
                .Select(c => c.Id)
                .ToListAsync(ct));
        }

        // A CFDI that is both a marked row and a parent appears once.
        return ids.Distinct().ToList();
    }
}

/// <summary>Una Nota de Crédito PPD con su factura padre y su análisis listos para leer.</summary>
public sealed record NotaPpdAnalizada(
    RenglonIva Nota,
    string UuidFactura,
    decimal TotalFactura,
    int NumRep,
    AnalisisNotaPpd Analisis,
    TratamientoNotaPpd Aplicado,
    bool Sugerido,
    decimal IvaQueResta);
