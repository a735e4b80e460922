using Pelterio.Actualizaciones.Cliente.Equipo;

namespace Pelterio.Actualizaciones.Aplicador;

/// <summary>Puertos agrupados del equipo del cliente; el proveedor de Windows crea uno real.</summary>
public sealed record Efectos(
    IServiciosWindows Servicios,
    IIis Iis,
    ISqlAgente Sql,
    IProcesos Procesos,
    IComprobadorSitio Sitio,
    IEspacioDisco Disco,
    IRegistroDesinstalacion? Registro = null);
