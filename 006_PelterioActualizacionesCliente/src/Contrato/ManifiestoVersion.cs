namespace Pelterio.Actualizaciones.Cliente.Contrato;

// Describe una versión publicada junto con sus archivos y sus pasos especiales.
public sealed record ManifiestoVersion(
    string Version,
    TipoVersion Tipo,
    string VersionMinima,
    DateTimeOffset PublicadaUtc,
    string Notas,
    IReadOnlyList<ArchivoManifiesto> Archivos,
    IReadOnlyList<PasoEspecial> Pasos);
