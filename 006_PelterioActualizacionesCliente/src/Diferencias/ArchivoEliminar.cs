namespace Pelterio.Actualizaciones.Cliente.Diferencias;

using Pelterio.Actualizaciones.Cliente.Contrato;

/// <summary>Un archivo a eliminar identificado por destino canónico y ruta.</summary>
public sealed record ArchivoEliminar(DestinoArchivo Destino, string Ruta);
