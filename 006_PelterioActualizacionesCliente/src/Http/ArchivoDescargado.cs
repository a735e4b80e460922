using System.Net.Http.Json;
using Pelterio.Actualizaciones.Cliente.Contrato;

namespace Pelterio.Actualizaciones.Cliente.Http;

/// <summary>Una descarga terminada.</summary>
public sealed record ArchivoDescargado(long Bytes);
