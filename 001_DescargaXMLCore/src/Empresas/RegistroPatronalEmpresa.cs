namespace DescargaXML.Core.Empresas;

/// <summary>
/// Un registro patronal detectado en los recibos de nómina emitidos por la empresa,
/// con la fecha de su recibo más reciente.
/// </summary>
public sealed record RegistroPatronalEmpresa(string Registro, DateTime UltimoPago);
