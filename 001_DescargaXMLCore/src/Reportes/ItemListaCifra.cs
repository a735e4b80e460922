using DescargaXML.Core.Impuestos.Iva;

namespace DescargaXML.Core.Reportes;

/// <summary>Un CFDI dentro de la lista de cifras, con su grupo y su calculo.</summary>
public sealed record ItemListaCifra(RenglonIvaCfdi Renglon, GrupoItemCifra Grupo,
    decimal? Importe, decimal? Base, decimal? Iva, string Motivo);
