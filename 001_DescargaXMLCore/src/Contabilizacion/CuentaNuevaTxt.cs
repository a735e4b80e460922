using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Contabilizacion;

/// <summary>
/// Subcuenta nueva para el archivo de pólizas.
/// </summary>
public sealed record CuentaNuevaTxt(string Codigo, string CodigoSuperior, DateTime FechaRegistro,
    AtributosSubcuenta Atributos);
