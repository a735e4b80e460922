using DescargaXML.Core.Mcp;

namespace DescargaXML.Core.Dominio;

/// <summary>
/// Un movimiento en las encendidas/apagadas del MCP de una plataforma.
/// </summary>
public class AvisoPlataformaMcp
{
    /// <summary>
    /// One row per switch. A platform's history is read by ordering its rows by FechaUtc.
    /// </summary>
    public int Id { get; set; }
    public Plataforma Plataforma { get; set; }

    /// <summary>
    /// El estado al que se pasó: <c>true</c> prendida, <c>false</c> apagada.
    /// </summary>
    public bool Encendida { get; set; }

    public int? UsuarioId { get; set; }

    /// <summary>
    /// Denormalizado: si la persona se borra, el aviso le sigue pudiendo
    /// decir <i>quién</i>.
    /// </summary>
    public string? NombreUsuario { get; set; }

    public DateTime FechaUtc { get; set; }
}
