using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Pendientes;

/// <summary>
/// Aplica el <see cref="FiltroResponsable"/> sobre una consulta de pendientes. <b>Siempre por clave</b>:
/// <c>ResponsableId</c> es un entero fijo, nunca se compara el texto del nombre.
/// </summary>
public static class FiltroResponsableConsulta
{
    public static IQueryable<PendienteCliente> DeResponsable(this IQueryable<PendienteCliente> q, FiltroResponsable f) =>
        f.Todos
            ? q
            : f.UsuarioId is int id
                ? q.Where(p => p.ResponsableId == id)
                : q.Where(p => p.ResponsableId == null);
}
