using DescargaXML.Core.Dominio;
using DescargaXML.Core.Mcp;

namespace DescargaXML.Web.Pages.Configuracion;

/// <summary>Una tarjeta: de qué plataforma se trata, cómo la llama su proveedor, el interruptor y su último encendido.</summary>
public sealed record FilaPlataforma(
    Plataforma Plataforma,
    string Titulo,
    string Proveedor,
    bool Permitida,
    AvisoPlataformaMcp UltimoEncendido);
