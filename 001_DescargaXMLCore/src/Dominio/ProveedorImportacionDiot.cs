namespace DescargaXML.Core.Dominio;

/// <summary>
/// Un proveedor del extranjero de la empresa para la DIOT — País y Jurisdicción por
/// <see cref="NumIdFiscal"/>.
/// </summary>
public class ProveedorImportacionDiot
{
    public int Id { get; set; }

    public int EmpresaId { get; set; }
    public Empresa Empresa { get; set; } = null!;

    /// <summary>
    /// The lookup key for País and Jurisdicción. It is nullable, so a supplier without it cannot be
    /// found by it.
    /// </summary>
    public string? NumIdFiscal { get; set; }

    public string? Nombre { get; set; }

    /// <summary>
    /// La clave del catálogo <c>c_Pais</c> del SAT (p. ej. <c>USA</c>, <c>CHN</c>).
    /// </summary>
    public string? Pais { get; set; }

    /// <summary>Jurisdicción del país del proveedor.</summary>
    public string? Jurisdiccion { get; set; }

    /// <summary>
    /// Los efectos fiscales del proveedor para la DIOT; por omisión <c>01</c>.
    /// </summary>
    public string EfectosFiscales { get; set; } = "01";

    public int? ModificadoPorId { get; set; }
    public DateTime? ModificadoUtc { get; set; }
}
