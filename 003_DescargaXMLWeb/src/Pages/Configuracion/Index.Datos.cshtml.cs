using DescargaXML.Core.Dominio;
using DescargaXML.Core.Exportacion;

namespace DescargaXML.Web.Pages.Configuracion;

/// <summary>Un campo del nombre del archivo, listo para la vista.</summary>
public sealed record CampoNombreArchivoVista(
    CampoNombreArchivo Clave, string Etiqueta, string Ejemplo, bool Seleccionado);

/// <summary>Un horario mensual que puede moverse: la hora y cómo leerla y guardarla.</summary>
public sealed record HorarioPortal(
    string Nombre,
    int Hora,
    Func<ConfiguracionJob, int> Actual,
    Func<int, Task> Guardar);
