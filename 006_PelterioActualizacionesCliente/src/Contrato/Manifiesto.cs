namespace Pelterio.Actualizaciones.Cliente.Contrato;

/// <summary>Una entrada de archivo del manifiesto: ruta relativa al destino, tamaño y SHA256.</summary>
public sealed record ArchivoManifiesto(
    DestinoArchivo Destino,
    string Ruta,
    long Tamano,
    string Sha256);

/// <summary>El archivo de un paso especial: nombre, tamaño y SHA256.</summary>
public sealed record ArchivoPaso(
    string Nombre,
    long Tamano,
    string Sha256);

/// <summary>Un paso especial del manifiesto con su archivo.</summary>
public sealed record PasoEspecial(
    TipoPaso Tipo,
    ArchivoPaso Archivo);
