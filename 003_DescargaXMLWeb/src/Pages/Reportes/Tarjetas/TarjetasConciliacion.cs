using DescargaXML.Core.Dominio;
using DescargaXML.Core.Reportes;

namespace DescargaXML.Web.Pages.Reportes.Tarjetas;

/// <summary>
/// Arma las tarjetas de la pantalla Conciliación ADD a partir de las filas que el reporte ya
/// expone por empresa. Comparte las convenciones de <see cref="FormatoTarjeta"/> con las tarjetas
/// de Anticipos y Antigüedad de saldos.
/// </summary>
public static class TarjetasConciliacion
{
    /// <summary>
    /// Arma las tarjetas de carga al ADD y de error, sumando los conteos por estado de todas las filas.
    /// </summary>
    public static IReadOnlyList<TarjetaResumen> Armar(IReadOnlyList<ConciliacionPorEmpresa> filas)
    {
        // A state missing from a company's counts adds zero.
        int C(EstadoCfdi l)
            => filas.Sum(f => f.ConteoPorEstado.TryGetValue(l, out var v) ? v : 0);

        // No companies gives no cards.
        if (filas.Count == 0)
            return [];

        // Total sums every state present, including states not named below, so cargados,
        // pendientes and conError may add up to less than total.
        int total     = filas.Sum(f => f.ConteoPorEstado.Values.Sum());
        int cargados  = C(EstadoCfdi.CargadoDalriren);
        int pendientes = C(EstadoCfdi.Conocido) + C(EstadoCfdi.Descargado);
        // ErrorDescarga is reported as an error at download and ErrorCargaDalriren as an error at
        // upload. Both add into "con error", and each gets its own detail line.
        int conError  = C(EstadoCfdi.ErrorDescarga) + C(EstadoCfdi.ErrorCargaDalriren);
        int conErrorADescarga = C(EstadoCfdi.ErrorDescarga);
        int conErrorAEnvio = C(EstadoCfdi.ErrorCargaDalriren);
        bool hayErrores = filas.Any(f => f.Errores.Count > 0);

        // T12.4: el detalle de error se desglosa por lado, con un renglón propio por cada caso
        // que dé algún dato.
        var detalleError = new List<DetalleTarjeta>();
        if (conErrorADescarga > 0) detalleError.Add(new DetalleTarjeta($"{FormatoTarjeta.N(conErrorADescarga)} al descargar"));
        if (conErrorAEnvio > 0)    detalleError.Add(new DetalleTarjeta($"{FormatoTarjeta.N(conErrorAEnvio)} al subir al ADD"));
        // The link depends on the Errores lists, not on the counts. It can appear without count
        // lines, and the count lines can appear without it.
        if (hayErrores)            detalleError.Add(new DetalleTarjeta("Ver errores", "#errores"));

        // Example: 250 loaded of 1,000 gives "25%". Integer division truncates, and a zero total
        // shows "—".
        return
        [
            new TarjetaResumen(
                Titulo: "Carga al ADD",
                Cifras:
                [
                    new CifraTarjeta(FormatoTarjeta.Porcentaje(cargados, total), "cargado")
                ],
                Detalle:
                [
                    new DetalleTarjeta($"{FormatoTarjeta.N(cargados)} cargados"),
                    new DetalleTarjeta($"{FormatoTarjeta.N(pendientes)} pendientes"),
                    new DetalleTarjeta($"{FormatoTarjeta.N(conError)} con error")
                ]),

            new TarjetaResumen(
                Titulo: "Con error",
                Cifras:
                [
                    new CifraTarjeta(FormatoTarjeta.N(conError), null)
                ],
                Detalle: detalleError)
        ];
    }

    /// <summary>
    /// Proyecta las filas al modelo de presentación de la tabla por empresa: el porcentaje
    /// cargado, los cargados y los pendientes salen del mismo conteo por estado que la
    /// tabla de detalle ya consume.
    /// </summary>
    public static IReadOnlyList<FilaConciliacionEmpresa> PorEmpresa(IReadOnlyList<ConciliacionPorEmpresa> filas)
    {
        return filas.Select(f =>
        {
            // Uses the same state groupings as Armar, so each table row and the cards agree.
            int total    = f.ConteoPorEstado.Values.Sum();
            int cargados = Leer(EstadoCfdi.CargadoDalriren);
            return new FilaConciliacionEmpresa(
                Rfc:               f.EmpresaRfc,
                PorcentajeCargado: FormatoTarjeta.Porcentaje(cargados, total),
                Cargados:          FormatoTarjeta.N(cargados),
                Pendientes:        FormatoTarjeta.N(Leer(EstadoCfdi.Conocido) + Leer(EstadoCfdi.Descargado)),
                ConError:          FormatoTarjeta.N(Leer(EstadoCfdi.ErrorDescarga) + Leer(EstadoCfdi.ErrorCargaDalriren)));

            // Local function declared after the return. C# allows it to be called above its
            // declaration.
            int Leer(EstadoCfdi e) => f.ConteoPorEstado.TryGetValue(e, out var v) ? v : 0;
        }).ToList();
    }
}

/// <summary>
/// Fila ya formateada para la tabla de conciliación por empresa: mismas convenciones de
/// formato que las tarjetas de resumen (porcentaje, conteo y separador de millar).
/// </summary>
public sealed record FilaConciliacionEmpresa(
    string Rfc,
    string PorcentajeCargado,
    string Cargados,
    string Pendientes,
    string ConError);
