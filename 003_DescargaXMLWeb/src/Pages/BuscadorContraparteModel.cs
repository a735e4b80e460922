using System.Text.Json;

namespace DescargaXML.Web.Pages;

/// <summary>Datos de la caja de busqueda de contraparte.</summary>
public sealed record BuscadorContraparteModel(
    string Id,
    string Texto,
    string UrlRemota,
    string CamposFechas,
    string? OpcionesJson = null)
{
    /// <summary>Serializa las opciones (RFC, nombre) para la caja.</summary>
    public static string Serializar(IEnumerable<(string Rfc, string Nombre)> opciones)
        => JsonSerializer.Serialize(opciones.Select(o => new { rfc = o.Rfc, nombre = o.Nombre }));
}
