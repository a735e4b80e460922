using System.Globalization;

namespace DescargaXML.Core.Contabilizacion;

/// <summary>
/// Une pólizas por CFDI hasta formar una póliza por grupo (día o mes). No es un paso
/// previo al armador: el armador produce pólizas POR CFDI (puras, sin migas de
/// agrupación) y éste las une al final según el parámetro <see cref="AgrupacionPolizas"/>.
/// </summary>
public static class AgrupadorPolizas
{
    /// <summary>Referencia de un movimiento consolidado que suma movimientos de varios
    /// CFDI con referencias distintas.</summary>
    public const string ReferenciaVarias = "FACTURAS VARIAS";

    // Concepto del grupo cuando reúne pólizas de distinta naturaleza (provisión y pago).
    public const string ConceptoProvision = "PROVISIÓN DE COMPRA O GASTO";
    public const string ConceptoPagos = "PAGOS";

    /// <summary>Motivo del faltante de la póliza agrupada cuando las facturas de un día o
    /// mes traen documento bancario distinto: la agrupada se parte en un CHEQUE o EG por
    /// banco, así que no se asigna un documento bancario a ella misma.</summary>
    public const string MotivoVariosDocumentosBancarios =
        "varias facturas del mismo día o mes traen documento bancario distinto; el EG/CH no se asigna a la póliza agrupada";

    /// <param name="porCfdi">Pólizas puras por CFDI (sin referencia ni cuentas sufijadas),
    /// en el orden de la cola.</param>
    /// <param name="agrupacion">Criterio de agrupación.</param>
    /// <param name="movimientos">Detalle de cuentas de la agrupada: consolidelos o déjelos
    /// uno por CFDI.</param>
    /// <param name="nuevoGuid">Fuente de GUID de las pólizas agrupadas.</param>
    public static IReadOnlyList<PolizaArmada> Agrupar(
        IReadOnlyList<PolizaArmada> porCfdi,
        AgrupacionPolizas agrupacion,
        MovimientosPoliza movimientos,
        Func<Guid> nuevoGuid)
    {
        // An empty list gives an empty result.
        ArgumentNullException.ThrowIfNull(porCfdi);
        ArgumentNullException.ThrowIfNull(nuevoGuid);
        var grupos = Formar(porCfdi, agrupacion);
        var polizas = new List<PolizaArmada>(grupos.Count);
        foreach (var grupo in grupos)
        {
            if (grupo.Count == 1)
            {
                var p = grupo[0];
                // A lone policy is not rebuilt. It keeps its own GUID, concept, date and bank
                // document, and its lines are still folded when consolidation is asked for.
                polizas.Add(movimientos == MovimientosPoliza.Consolidados ? p with { Movimientos = ConsolidarMovimientos(p.Movimientos, p.Fecha, nuevoGuid) } : p);
            }
            else
            {
                polizas.Add(Unir(grupo, agrupacion, movimientos, nuevoGuid));
            }
        }

        return polizas;
    }

    /// <summary>Forma los subconjuntos de CFDI de cada póliza manteniendo la cola; sin
    /// agrupación cada CFDI es su propio subconjunto.</summary>
    private static List<List<PolizaArmada>> Formar(IReadOnlyList<PolizaArmada> polizas, AgrupacionPolizas agrupacion)
    {
        var grupos = new List<List<PolizaArmada>>();
        // With no grouping every group has one member, so Unir is never reached.
        if (agrupacion == AgrupacionPolizas.PorUuid)
        {
            foreach (var p in polizas)
            {
                grupos.Add([p]);
            }

            return grupos;
        }

        // Criterio: forma (provisión o pago), tipo de póliza, banco, mes (y día).
        var indice = new Dictionary<(FormaPoliza Forma, int TipoPoliza, string CodigoBanco, int Anio, int Mes, int Dia), int>();
        foreach (var p in polizas)
        {
            int anio = p.Fecha.Year;
            int mes = p.Fecha.Month;
            // The year stays in the key so the same month of different years never merges; monthly
            // grouping sets the day to 0, so every day of a month shares one key. For example, 5
            // and 28 March 2024 both give (2024, 3, 0).
            int dia = agrupacion == AgrupacionPolizas.PorDia ? p.Fecha.Day : 0;
            var clave = (p.Forma, p.TipoPoliza, p.CodigoBanco, anio, mes, dia);
            // The index only maps a key to its list position, so groups come out in the order
            // their first policy appeared in the queue.
            if (!indice.TryGetValue(clave, out var posicion))
            {
                posicion = grupos.Count;
                indice[clave] = posicion;
                grupos.Add([]);
            }

            grupos[posicion].Add(p);
        }

        return grupos;
    }

    /// <summary>Une las pólizas por CFDI de un grupo en una: suma los movimientos por
    /// cuenta (o los pone todos sin consolidar), lleva la referencia y el concepto al
    /// grupo y recomputa faltantes y totales.</summary>
    private static PolizaArmada Unir(IReadOnlyList<PolizaArmada> grupo, AgrupacionPolizas agrupacion, MovimientosPoliza movimientos, Func<Guid> nuevoGuid)
    {
        var primera = grupo[0];
        // Cola por fecha: una póliza agrupada tiene una sola fecha, la del día o mes que
        // reúne, y debe ir en ese punto de la cola.
        var fechaPoliza = grupo.Max(p => p.Fecha);
        // Las provisiones de un mes pueden ser de métodos distintos y las de un día de
        // formas de pago distintas: el concepto se toma de las pólizas del grupo.
        string concepto = grupo.Select(p => p.Concepto).Distinct(StringComparer.Ordinal).Count() == 1
            ? primera.Concepto
            : ConceptoDelGrupo(agrupacion, primera.Forma, fechaPoliza);

        // El cargo o abono a CxC o CxP usa en Contpaq la fecha de la póliza agrupada.
        var movs = grupo.SelectMany(p => p.Movimientos.Select(m => m with { FechaAplicacion = fechaPoliza })).ToList();
        // Without consolidation every line stays, one per CFDI, but all of them already carry the
        // grouped policy's date.
        var movimientosUnidos = movimientos == MovimientosPoliza.Consolidados
            ? ConsolidarMovimientos(movs, fechaPoliza, nuevoGuid)
            : movs;
        var conDocumento = grupo.Where(p => p.DocumentoBancario is not null).ToList();
        // Repeated shortfalls are removed according to the shortfall type's own equality.
        var faltantes = grupo.SelectMany(p => p.Faltantes).Distinct().ToList();
        DocumentoBancarioArmado? documento = null;
        // No member with a bank document leaves it null, and exactly one passes it through. Any
        // two or more carrying one, even from the same bank, give no document and add the
        // shortfall instead.
        if (conDocumento.Count == 1)
        {
            documento = conDocumento[0].DocumentoBancario;
        }
        else if (conDocumento.Count > 1)
        {
            // Dos facturas del mismo día o mes con EG en distintos documentos bancarios (por
            // ejemplo, la luz y el internet): la agrupada se parte en un CHEQUE o EG por
            // cada documento bancario, así que no le toca ninguno a ella.
            faltantes.Add(new FaltanteContabilizacion("documento bancario", MotivoVariosDocumentosBancarios));
        }

        // Form, type and bank are in the grouping key, so the first member's values hold for all.
        // Taxes, VAT returns and payment nodes are concatenated without removing duplicates.
        return new PolizaArmada(
            fechaPoliza,
            primera.TipoPoliza,
            concepto,
            nuevoGuid(),
            primera.Forma,
            primera.CodigoBanco,
            grupo.SelectMany(p => p.Uuids).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            movimientosUnidos,
            grupo.SelectMany(p => p.Impuestos).ToList(),
            grupo.SelectMany(p => p.DevolucionesIva).ToList(),
            SumarCausacion(grupo.Select(p => p.Causacion).ToList()),
            grupo.SelectMany(p => p.NodosPagoPoliza).ToList(),
            documento,
            faltantes,
            UnirDepartamentos(grupo));
    }

    /// <summary>Suma los recibos por departamento de las pólizas del grupo; nulo si
    /// ninguna lleva desglose.</summary>
    private static IReadOnlyList<DepartamentoNomina>? UnirDepartamentos(IReadOnlyList<PolizaArmada> grupo)
    {
        var todos = grupo.Where(p => p.Departamentos is not null).SelectMany(p => p.Departamentos!).ToList();
        if (todos.Count == 0)
        {
            return null;
        }

        // Sorting by name makes the department order independent of queue order.
        return todos
            .GroupBy(d => d.Nombre, StringComparer.Ordinal)
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => new DepartamentoNomina(g.Key, g.Sum(d => d.Recibos)))
            .ToList();
    }

    /// <summary>Concepto de una póliza agrupada: el origen (provisión o pago), con la
    /// fecha — el mes con su año en la mensual, el día en la diaria.</summary>
    public static string ConceptoDelGrupo(AgrupacionPolizas agrupacion, FormaPoliza forma, DateTime fecha)
    {
        // Any form without a provision is treated as payment.
        string origen = forma is FormaPoliza.Provision or FormaPoliza.ProvisionYPago ? ConceptoProvision : ConceptoPagos;
        // The invariant culture keeps "/" as the separator whatever the machine's culture. For
        // example, a daily payment group on 5 March 2024 reads "PAGOS DEL DÍA 05/03/2024".
        return agrupacion == AgrupacionPolizas.PorDia
            ? origen + " DEL DÍA " + fecha.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)
            : origen + " DEL MES " + fecha.ToString("MM/yyyy", CultureInfo.InvariantCulture);
    }

    /// <summary>Pliega los movimientos de una misma cuenta en una sola línea (debe/haber)
    /// sumando sus importes. La referencia queda solo si todos los movimientos plegados
    /// coinciden; si no, se usa <see cref="ReferenciaVarias"/>. El concepto es el del
    /// primer movimiento, y los UUID de todos quedan asociados a la línea.</summary>
    public static IReadOnlyList<MovimientoArmado> ConsolidarMovimientos(IReadOnlyList<MovimientoArmado> movimientos, DateTime fechaPoliza, Func<Guid> nuevoGuid)
    {
        // Se pliega una cuenta por cobrar o por pagar por segmento: el mismo proveedor de
        // dos centros de costo no se funde en una sola línea.
        var grupos = new List<List<MovimientoArmado>>();
        // The side is part of the key, so a debit and a credit on the same account and segment
        // stay as two lines and are never netted.
        var indice = new Dictionary<(string Cuenta, bool Cargo, string Segmento), int>();
        foreach (var m in movimientos)
        {
            var clave = (m.CodigoCuenta, m.Cargo, m.Segmento);
            if (!indice.TryGetValue(clave, out var posicion))
            {
                posicion = grupos.Count;
                indice[clave] = posicion;
                grupos.Add([]);
            }

            grupos[posicion].Add(m);
        }

        var unidos = new List<MovimientoArmado>(grupos.Count);
        foreach (var grupo in grupos)
        {
            // A single line keeps its original GUID and application date; only folded lines get a
            // new GUID and the policy date.
            if (grupo.Count == 1)
            {
                unidos.Add(grupo[0]);
                continue;
            }

            // Lines after the first add only their amounts, UUIDs and payment nodes. For example,
            // 100.00 with reference "A" and 250.00 with "B" give one line of 350.00 with reference
            // FACTURAS VARIAS.
            var mov = grupo[0];
            var referencias = grupo.Select(m => m.Referencia).Distinct(StringComparer.Ordinal).ToList();
            var conceptos = grupo.Select(m => m.Concepto).Distinct(StringComparer.Ordinal).ToList();
            unidos.Add(new MovimientoArmado(
                mov.Papel,
                mov.CodigoCuenta,
                mov.Cargo,
                grupo.Sum(m => m.Importe),
                grupo.Sum(m => m.ImporteME),
                referencias.Count == 1 ? referencias[0] : ReferenciaVarias,
                conceptos.Count == 1 ? conceptos[0] : mov.Concepto,
                mov.Segmento,
                nuevoGuid(),
                fechaPoliza,
                grupo.SelectMany(m => m.UuidsAsociados).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                grupo.SelectMany(m => m.NodosPago).Distinct().ToList()));
        }

        return unidos;
    }

    /// <summary>Totales de causación de todas las pólizas del grupo, o null si ninguna
    /// lleva (pólizas sin provisión).</summary>
    private static CausacionIvaArmada? SumarCausacion(IReadOnlyList<CausacionIvaArmada?> causaciones)
    {
        var conCausacion = causaciones.Where(c => c is not null).Select(c => c!).ToList();
        if (conCausacion.Count == 0)
        {
            return null;
        }

        // Fiscal year and period come from the first policy that has causation; only the amounts
        // are summed.
        return new CausacionIvaArmada(
            conCausacion[0].Ejercicio,
            conCausacion[0].Periodo,
            conCausacion.Sum(c => c.TotTasa16),
            conCausacion.Sum(c => c.BaseTasa16),
            conCausacion.Sum(c => c.IvaTasa16),
            conCausacion.Sum(c => c.TotTasa8),
            conCausacion.Sum(c => c.BaseTasa8),
            conCausacion.Sum(c => c.IvaTasa8),
            conCausacion.Sum(c => c.TotTasa0),
            conCausacion.Sum(c => c.BaseTasa0),
            conCausacion.Sum(c => c.TotTasaExento),
            conCausacion.Sum(c => c.BaseTasaExento));
    }
}
