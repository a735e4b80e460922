using DescargaXML.Core.CargaManual;

namespace DescargaXML.Web.Pages.Documentos;

/// <summary>Lo que la pantalla de revisión manda de un renglón: sus datos corregidos y si se marcó para guardar.</summary>
public sealed class RenglonFormulario
{
    /// <summary>El renglón de la carga al que se aplica (su PDF va por índice).</summary>
    public int Indice { get; set; }

    public bool Guardar { get; set; }

    /// <summary>La empresa elegida; solo cuenta si el PDF no trae el RFC.</summary>
    public int? EmpresaId { get; set; }

    public DatosDocumento Datos { get; set; } = new();

    /// <summary>El importe tal como se tecleó; null si el campo no vino.</summary>
    public string? ImporteTexto { get; set; }
}
