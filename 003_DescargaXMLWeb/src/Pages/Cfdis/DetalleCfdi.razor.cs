using DescargaXML.Core.Cfdi;
using DescargaXML.Core.Reportes;

namespace DescargaXML.Web.Pages.Cfdis;

/// <summary>
/// Representa el modelo necesario para mostrar el detalle de un CFDI
/// </summary>
/// <param name="Id">El identificador del CFDI</param>
/// <param name="Cfdi">Los datos del CFDI</param>
/// <param name="Cancelado">Si el CFDI está cancelado</param>
/// <param name="Error">Mensaje de error, en caso de que no se pueda determinar si el CFDI está cancelado</param>
/// <param name="Cancelacion">Detalles de la cancelación, en caso de que el CFDI esté cancelado</param>
public sealed record DetalleCfdiModelo(
    int Id, CfdiCompleto Cfdi, bool Cancelado, string Error, CancelacionDetalle Cancelacion = null!)
{
}

/// <summary>
/// Representa los datos de una cancelación de CFDI.
/// </summary>
/// <param name="Fecha">La fecha de la cancelación, en formato original.</param>
/// <param name="Motivo">La clave del motivo de la cancelación.</param>
/// <param name="Sustitucion">Los datos del CFDI de sustitución, si existe.</param>
public sealed record CancelacionDetalle(string Fecha, string Motivo, InfoSustitucion Sustitucion)
{
}
