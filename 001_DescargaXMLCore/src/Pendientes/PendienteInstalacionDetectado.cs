using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Pendientes;

/// <summary>
/// Pendiente a nivel instalación detectado por el escáner: no pertenece a ninguna empresa.
/// El sistema es de una sola empresa por instalación, de modo que EmpresaId sale del
/// contexto, nunca de la fila calculada: una fila sin empresa no podría leerse sin
/// apilarse con las de otros clientes.
/// </summary>
/// <param name="Tipo">El TipoPendiente fijo de la condición.</param>
/// <param name="Clave">La clave que la reconocerá en el próximo escaneo.</param>
/// <param name="Severidad">Alta cuando es accionable, Media, cuando es informativa o degradada.</param>
/// <param name="Motivo">Texto breve, ya recortado por quien lo arma.</param>
/// <param name="Enlace">Relativo, a la sección que corresponde.</param>
public sealed record PendienteInstalacionDetectado(
    TipoPendiente Tipo,
    string Clave,
    SeveridadPendiente Severidad,
    string Motivo,
    string Enlace);
