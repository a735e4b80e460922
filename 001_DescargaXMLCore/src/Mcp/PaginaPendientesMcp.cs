/*
 * One page of pending cards, with its total, a more-pages flag, the next cursor and an int-keyed
 * map.
 */
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Pendientes;

namespace DescargaXML.Core.Mcp;

public sealed record PaginaPendientesMcp(
    string Mensaje,
    int Total,
    bool HayMas,
    string CursorSiguiente,
    IReadOnlyList<TarjetaPendiente> Pendientes,
    IReadOnlyDictionary<int, int> Marcas);
