namespace DescargaXML.Core.Contabilizacion;

/// <summary>
/// Código que se consumió al generar la subcuenta de un tercero durante un
/// alta. Cada alta produce una lista de estos para que el llamador los
/// muestre: sin ver el código, no hay forma de dar de baja la subcuenta que
/// quedó a medio crear.
/// </summary>
/// <param name="Rfc">Tercero al que correspondía.</param>
/// <param name="TipoCodigo">
/// «cliente» o «proveedor» —la misma etiqueta que usan los mensajes del puente.
/// </param>
/// <param name="Codigo">Código consumido.</param>
/// <param name="CuentaNueva">
/// Si la subcuenta alcanzó a crearse, que ya existe en el ERP y basta con
/// darla de baja desde ahí; si no, no existe y el código está libre.
/// </param>
public sealed record CodigoGeneradoAlta(
    string Rfc,
    string TipoCodigo,
    string Codigo,
    bool CuentaNueva);
