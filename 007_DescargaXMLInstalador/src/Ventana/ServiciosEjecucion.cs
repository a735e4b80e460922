using System.Windows;
using DescargaXML.Instalador.Desinstalacion;
using DescargaXML.Instalador.Pasos;

namespace DescargaXML.Instalador.Ventana;

/// <summary>
/// Los servicios que ejecutan cada modo del asistente. Desinstalacion y CorreccionLlave son opcionales.
/// </summary>
        public sealed record ServiciosEjecucion(
          EjecucionInstalacion Instalacion,
          EjecucionActualizacion Actualizacion,
          EjecucionRestablecimiento Restablecimiento,
          EjecucionDesinstalacion? Desinstalacion = null,
          EjecucionCorreccionLlave? CorreccionLlave = null);
