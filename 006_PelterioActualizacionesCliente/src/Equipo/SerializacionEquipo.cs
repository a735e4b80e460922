/*
 * Copies the shared update JSON options and changes only WriteIndented, so the output is
 * human-readable.
 */
using Pelterio.Actualizaciones.Cliente.Contrato;
using System.Text.Json;

namespace Pelterio.Actualizaciones.Cliente.Equipo;

public static class SerializacionEquipo
{
    public static readonly JsonSerializerOptions Opciones = new(SerializacionActualizaciones.Opciones)
    {
        WriteIndented = true
    };
}
