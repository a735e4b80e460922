using Pelterio.Actualizaciones.Cliente.Equipo;

namespace DescargaXML.Instalador.Desinstalacion;

/// <summary>
/// Qué tiene instalado este equipo: leído del sistema, sin tocar nada.
/// </summary>
public sealed record PlanDesinstalacion(string? Sitio,string? Carpeta,string? AppPool,
    int? Puerto,string? Base,string? CadenaMaster,
    ConfiguracionActualizador? Actualizador,IReadOnlyList<string> OtrasInstalaciones,
    long BytesAlmacen)
{
    /// <summary>
    /// An empty list counts as the last installation, so shared pieces may go with it.
    /// </summary>
    public bool UltimaInstalacion=>OtrasInstalaciones.Count==0;
    /// <summary>Solo si sabemos cómo entrar a SQL.</summary>
    public bool PuedeBorrarDatos=>Base is not null&&CadenaMaster is not null;
    /// <summary>La carpeta ya no existe: queda soltar la entrada y las huellas que no dependen de ella.</summary>
    public bool SoloEntrada=>Carpeta is null;
    /// <summary>
    /// Only site and folder are printed; CadenaMaster and the other fields never reach this text.
    /// </summary>
    public override string ToString()=>$"PlanDesinstalacion({Sitio}, {Carpeta})";
}
/// <summary>Qué eligió el usuario, o qué le pide el silencioso.</summary>
public sealed record OpcionesDesinstalacion(bool BorrarDatos,string? CarpetaRespaldo);
/// <summary>Qué quedó: la carpeta es la única evidencia de que algo no se fue.</summary>
public sealed record ResultadoDesinstalacion(IReadOnlyList<string> Conservado,IReadOnlyList<string> Fallas,bool EntradaQuitada);
