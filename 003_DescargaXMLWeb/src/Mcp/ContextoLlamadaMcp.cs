namespace DescargaXML.Web.Mcp;

/// <summary>
/// Empresa de una llamada al MCP y si la llamada fue rechazada.
/// </summary>
public sealed class ContextoLlamadaMcp
{
    /// <summary>
    /// La empresa de la llamada, si se conoce.
    /// </summary>
    public int? EmpresaId { get; private set; }

    /// <summary>La llamada terminó sin llegar a la herramienta.</summary>
    public bool Rechazada { get; private set; }

    public void Empresa(int empresaId) => EmpresaId = empresaId;

    public void Rechazar(int? empresaId = null)
    {
        Rechazada = true;
        // Rejecting without a company keeps any EmpresaId set earlier. Rechazada never goes back
        // to false.
        if (empresaId is not null)
        {
            EmpresaId = empresaId;
        }
    }
}
