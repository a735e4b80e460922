using DescargaXML.Core.Dominio;
using DescargaXML.Core.Impuestos.Iva;
using DescargaXML.Core.Servicios;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DescargaXML.Core.Impuestos.Diot;

/// <summary>
/// Resultado de la DIOT de un mes: lo calculado y cómo se obtuvieron los
/// datos, para la vista previa y para validar antes de presentar.
/// </summary>
public sealed record ResultadoDiot(
    int Anio,
    int Mes,
    bool Cerrado,
    IReadOnlyList<RenglonDiot> Renglones,
    IReadOnlyList<FueraDiot> Fuera,
    CuadreDiot Cuadre,
    IReadOnlyList<AvisoDiot> Avisos,
    IReadOnlyList<OperacionSinRevisar> SinRevisar,
    decimal DiferenciaRedondeoAcreditable)
{
    /// <summary>
    /// La DIOT se baja cuando no hay ningún aviso bloqueante.
    /// </summary>
    public bool PuedeBajar => Avisos.All(a => !a.Bloquea);

    /// <summary>
    /// Totales por tasa de lo que va en el archivo.
    /// </summary>
    public TotalesTasaDiot TotalesArchivo => TotalesTasaDiot.De(Renglones);

    /// <summary>
    /// Suma de la base de las operaciones que quedan fuera del archivo.
    /// </summary>
    public decimal BaseFuera => Fuera.Sum(f => f.Base);
}

/// <summary>
/// Resolves accounting suppliers into DIOT data. RFC keys are trimmed and upper-cased, so case or
/// spacing variants merge. When several suppliers share an RFC, active ones win because false sorts
/// before true for Baja, and ties go to the lowest code by ordinal order. Foreign suppliers and
/// blank RFCs never get a key.
/// </summary>
public static class ResolutorContableDiot
{
    /// <summary>RFC → Código contable de los proveedores nacionales.</summary>
    public static IReadOnlyDictionary<string, string> CodigosPorRfc(
        IEnumerable<ProveedorContable> proveedores) =>
        proveedores
            .Where(p => !p.Extranjero && !string.IsNullOrWhiteSpace(p.Rfc))
            .GroupBy(p => p.Rfc.Trim().ToUpperInvariant())
            .ToDictionary(
                g => g.Key,
                g => g.OrderBy(p => p.Baja).ThenBy(p => p.Codigo, StringComparer.Ordinal).First().Codigo);

    /// <summary>Datos del tercero que se poblan de un proveedor contable extranjero.</summary>
    public static DatosTerceroDiot Tercero(ProveedorContable p) => new(
        Rfc: "XEXX010101000",
        Tipo: TipoTerceroDiot.Extranjero,
        Region: null,
        NumIdFiscal: p.IdFiscal,
        NombreExtranjero: p.NombreExtranjero,
        Pais: CatalogoDiot.PaisDesdeIso2(p.Pais),
        Jurisdiccion: null,
        EfectosFiscales: "01",
        new Dictionary<string, string>());

    /// <summary>
    /// Clave de tercero para las filas del reparto, por el código contable de cada una.
    /// Solo se toma un proveedor extranjero vigente, salvo en un mes cerrado, donde
    /// se toma aunque lo hayan dado de baja.
    /// </summary>
    public static IReadOnlyList<RepartoDiot> Reparto(
        IEnumerable<RepartoImportacionDiot> filas,
        IReadOnlyList<ProveedorContable> proveedores,
        bool cerrado = false) =>
        filas.Select(f =>
        {
            // A match needs the same accounting base and code and a foreign supplier. If several
            // qualify, the first in list order is used.
            var proveedor = proveedores.FirstOrDefault(x => x.Base == f.BaseContable
                                                         && x.Codigo == f.CodigoProveedor
                                                         && x.Extranjero && (cerrado || !x.Baja));
            // Every input row yields one output row. When no supplier matches, the IVA is kept and
            // the third-party data is null.
            return new RepartoDiot(f.CodigoProveedor, f.Iva,
                proveedor is null ? null : Tercero(proveedor));
        }).ToList();
}

/// <summary>La DIOT de un mes junto con la determinación que la respalda.</summary>
public sealed record DiotMes(ResultadoDiot Resultado, DeterminacionMes Determinacion);
