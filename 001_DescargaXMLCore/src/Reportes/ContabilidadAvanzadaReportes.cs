/*
 * Immutable records hold the outcome of resolving an accounting base, the filter for selecting
 * account balances, and a page of balances that carries that resolution along with it.
 */
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.EntityFrameworkCore;
using Wordprocessing = DocumentFormat.OpenXml.Wordprocessing;

namespace DescargaXML.Core.Reportes
{
    public sealed record ResolucionBaseContable(
        string Alias,
        EstadoEstadosFinancieros Estado,
        string Mensaje,
        IReadOnlyList<BaseParaElegir> BasesParaElegir,
        IReadOnlyList<AvisoEstados> Avisos)
    {
        /// <summary>
        /// Ok depends only on Estado, so a successful resolution can still carry a message and
        /// warnings.
        /// </summary>
        public bool Ok => Estado == EstadoEstadosFinancieros.Ok;
    }

    public sealed record FiltroSaldos(
        IReadOnlyList<string> Cuentas,
        string RangoDesde,
        string RangoHasta,
        string Agrupador);

    public sealed record SaldoCuenta(
        string Codigo,
        string Nombre,
        string Tipo,
        bool Deudora,
        string Agrupador,
        bool EsMayor,
        decimal SaldoInicialAnio,
        decimal SaldoAlCorte,
        bool Arrastrado,
        int AnioOrigen);

    /// <summary>
    /// Nothing here ties Total to the number of entries in Cuentas.
    /// </summary>
    public sealed record PaginaSaldosContables(
        ResolucionBaseContable Base,
        string Corte,
        int Total,
        IReadOnlyList<SaldoCuenta> Cuentas,
        IReadOnlyList<string> Avisos);
}
