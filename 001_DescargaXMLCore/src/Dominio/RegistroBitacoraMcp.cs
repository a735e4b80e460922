using DescargaXML.Core.Mcp;

namespace DescargaXML.Core.Dominio;

/// <summary>
/// Un registro de la bitácora propia del MCP.
/// </summary>
/// <remarks>
/// Guarda qué pregunta cada quien y cuándo: sólo el nombre de la <c>Herramienta</c>, no el contenido.
/// </remarks>
public class RegistroBitacoraMcp
{
    /// <summary>
    /// Id is a long because the log grows by one row per entry and can pass the int range.
    /// </summary>
    public long Id { get; set; }
    public DateTime FechaUtc { get; set; }

    /// <summary>
    /// Nulo si la entrada no corresponde a un usuario.
    /// </summary>
    public int? UsuarioId { get; set; }

    /// <summary>
    /// El nombre del usuario, si lo hay.
    /// </summary>
    public string? NombreUsuario { get; set; }

    public EntradaMcp Entrada { get; set; }

    /// <summary>Nulo si la herramienta no aplica a una empresa o la entrada no es una herramienta.</summary>
    public int? EmpresaId { get; set; }

    public string Herramienta { get; set; } = "";

    public ResultadoMcp Resultado { get; set; }

    /// <summary>
    /// Milliseconds held in an int, which reaches at most 2,147,483,647 ms, about 24.8 days.
    /// </summary>
    public int DuracionMs { get; set; }

    /// <summary>
    /// Nulo si la entrada no es una sesión OAuth.
    /// </summary>
    public Plataforma? Plataforma { get; set; }
}
