namespace DescargaXML.Core.Contabilizacion;

/// <summary>
/// Una alta de tercero a proponer en un proyecto de Aspel-US.
/// </summary>
/// <param name="Rfc">RFC del tercero.</param>
/// <param name="Papel">Para qué tercero se usa: cliente o proveedor.</param>
/// <param name="CuentaSuperior">Cuenta de mayor de la que cuelga su subcuenta.</param>
/// <param name="Nombre">Razón social, tal como está en el CFDI.</param>
/// <param name="CuentaExistente">Su subcuenta en el proyecto, si ya la tiene.</param>
/// <param name="TipoOperacion">Tipo de operación del tercero.</param>
/// <param name="CodigoPostal">Código postal del tercero.</param>
/// <param name="Cuenta">Cuenta asignada al tercero.</param>
public sealed record TerceroAlta(
    string Rfc,
    PapelAltaTercero Papel,
    string? CuentaSuperior = null,
    string? Nombre = null,
    string? CuentaExistente = null,
    string? TipoOperacion = null,
    string? CodigoPostal = null,
    string? Cuenta = null);

/// <summary>
/// El aviso al operador: la lista de altas de terceros.
/// </summary>
public sealed record PeticionAltas(
    int EmpresaId,
    string Base,
    string Paso,
    IReadOnlyList<TerceroAlta> Terceros);

/// <summary>
/// Una subcuenta que el operador debe dar de alta.
/// </summary>
/// <param name="Codigo">Código de la subcuenta, si ya se conoce.</param>
/// <param name="CodigoSuperior">Código del agrupador, tal cual está en la base.</param>
/// <param name="NombreSuperior">Nombre de ese mismo agrupador.</param>
/// <param name="Nombre">Nombre que pide la cuenta nueva.</param>
/// <param name="Atributos">Atributos del superior que la subcuenta hereda.</param>
/// <param name="OrigenSuperior">Procedencia de los atributos.</param>
/// <param name="LugaresLibres">Cuántas subcuentas caben todavía en el agrupador,
/// si se sabe.</param>
/// <param name="Faltante">Por qué falta.</param>
public sealed record SubcuentaPropuesta(
    string? Codigo,
    string? CodigoSuperior,
    string? NombreSuperior,
    string? Nombre,
    AtributosSubcuenta? Atributos,
    string? OrigenSuperior,
    int? LugaresLibres,
    string Faltante);
