/*
 * Builds one shared JSON options object from the web defaults, which use camelCase property names
 * and read property names without regard to case. It adds one converter per contract enum, each
 * built from an explicit table that maps every member to a fixed text. Configurar copies those
 * converters into other options objects, so other serializers read and write the same enum
 * spellings.
 */
namespace Pelterio.Actualizaciones.Cliente.Contrato;

using System.Text.Json;
using System.Text.Json.Serialization;
using Pelterio.Actualizaciones.Cliente.Http;

public static class SerializacionActualizaciones
{
    /// <summary>
    /// Created once by the static initializer and shared by every caller. After its first use,
    /// System.Text.Json no longer allows it to be changed.
    /// </summary>
    public static readonly JsonSerializerOptions Opciones = CrearOpciones();

    private static JsonSerializerOptions CrearOpciones()
    {
        // The JSON text comes from these tables, not from the member names. For example,
        // InstalarHostingBundle is written as instalar-hosting-bundle. EstadoActualizacion and
        // EstadoReporte reuse words such as aplicando, but each has its own converter and table.
        return new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            Converters =
            {
                new ConvertidorEnumMinusculas<TipoVersion>(
                    new Dictionary<TipoVersion, string>
                    {
                        [TipoVersion.Critica] = "critica",
                        [TipoVersion.Opcional] = "opcional",
                    }),
                new ConvertidorEnumMinusculas<DestinoArchivo>(
                    new Dictionary<DestinoArchivo, string>
                    {
                        [DestinoArchivo.Sitio] = "sitio",
                        [DestinoArchivo.Servicio] = "servicio",
                        [DestinoArchivo.Aplicador] = "aplicador",
                        [DestinoArchivo.Navegador] = "navegador",
                        [DestinoArchivo.Certificados] = "certificados",
                    }),
                new ConvertidorEnumMinusculas<TipoPaso>(
                    new Dictionary<TipoPaso, string>
                    {
                        [TipoPaso.InstalarHostingBundle] = "instalar-hosting-bundle",
                    }),
                new ConvertidorEnumMinusculas<EstadoActualizacion>(
                    new Dictionary<EstadoActualizacion, string>
                    {
                        [EstadoActualizacion.Pendiente] = "pendiente",
                        [EstadoActualizacion.Disponible] = "disponible",
                        [EstadoActualizacion.Aprobada] = "aprobada",
                        [EstadoActualizacion.Aplicando] = "aplicando",
                        [EstadoActualizacion.Aplicada] = "aplicada",
                        [EstadoActualizacion.Revertida] = "revertida",
                        [EstadoActualizacion.Fallida] = "fallida",
                        [EstadoActualizacion.Superada] = "superada",
                    }),
                new ConvertidorEnumMinusculas<EstadoReporte>(
                    new Dictionary<EstadoReporte, string>
                    {
                        [EstadoReporte.Aplicando] = "aplicando",
                        [EstadoReporte.Aplicada] = "aplicada",
                        [EstadoReporte.Revertida] = "revertida",
                        [EstadoReporte.Fallida] = "fallida",
                        [EstadoReporte.Pospuesta] = "pospuesta",
                        [EstadoReporte.Rechazada] = "rechazada",
                    }),
            },
        };
    }

    // Añade a otro serializador JSON los convertidores de enum del contrato de
    // actualización.
    public static void Configurar(JsonSerializerOptions destino)
    {
        // Adds the same converter instances, not copies. destino must not have been used by the
        // serializer yet, since System.Text.Json rejects changes to options already in use. If
        // destino already holds a converter for one of these enums, the one added earlier is
        // consulted first.
        foreach (var convertidor in Opciones.Converters)
        {
            destino.Converters.Add(convertidor);
        }
    }
}
