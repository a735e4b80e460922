using DescargaXML.Core.Reportes;
using DescargaXML.Core.Servicios;
using Microsoft.Extensions.Caching.Memory;

namespace DescargaXML.Core.Word;

/// <summary>
/// Valida los ajustes propuestos para el análisis: revisa que cada cuenta exista en el catálogo de la contabilidad
/// que se está leyendo y sea afectable, y que cada ajuste cuadre (cargos igual a abonos). De cada ajuste válido
/// calcula además cuánto mueve a la utilidad del ejercicio y cuánto al capital contable.
/// </summary>
public sealed class ValidadorAjustesAnalisis
{
    /// <summary>Tolerancia, en pesos, para decir que cargos y abonos cuadran (solo redondeo).</summary>
    const decimal Tolerancia = 0.005m;

    /// <summary>Qué le hace un ajuste al capital contable según la cuenta con la que se mueve.</summary>
    enum EfectoAjuste { Ninguno, Capital, UtilidadYCapital }

    private readonly ILectorContabilidad _lector;
    private readonly IMemoryCache _cache;

    public ValidadorAjustesAnalisis(ILectorContabilidad lector, IMemoryCache cache)
    {
        _lector = lector;
        _cache = cache;
    }

    public async Task<ResultadoValidacionAjustes> ValidarAsync(
        string? alias, IReadOnlyList<AjusteSolicitado> ajustes, CancellationToken ct)
    {
        // An empty list returns no errors, even without an alias.
        if (ajustes.Count == 0)
            return new ResultadoValidacionAjustes(Array.Empty<AjustePropuesto>(), Array.Empty<string>());

        var errores = new List<string>();

        if (string.IsNullOrWhiteSpace(alias))
        {
            return new ResultadoValidacionAjustes(Array.Empty<AjustePropuesto>(),
                new[] { "No hay una contabilidad definida para validar las cuentas de los ajustes." });
        }

        var catalogo = await CatalogoContableEnCache.CatalogoCompletoAsync(_lector, _cache, alias, ct);

        var cuentas = new Dictionary<string, CuentaCatalogoContable>(StringComparer.Ordinal);
        // TryAdd keeps the first account when two codes normalize to the same key.
        foreach (var c in catalogo.Cuentas)
            cuentas.TryAdd(ConsultaContable.NormalizarCodigo(c.Codigo), c);

        // ToDictionary throws if two accounts share an IdCuenta.
        var porId = catalogo.Cuentas.ToDictionary(c => c.IdCuenta);
        var validos = new List<AjustePropuesto>();

        for (int i = 0; i < ajustes.Count; i++)
        {
            var ajuste = ajustes[i];
            string? t = $"El ajuste {i + 1}";
            // Snapshot of the error count, so later checks can tell whether this adjustment added
            // errors of its own.
            int erroresDeEste = errores.Count;

            if (string.IsNullOrWhiteSpace(ajuste.Motivo)) errores.Add(t + " no trae motivo.");
            if (ajuste.Lineas.Count == 0) errores.Add(t + " no trae líneas.");

            var lineas = new List<LineaAjuste>();
            decimal sumaCargos = 0, sumaAbonos = 0;
            // Cuánto mueve el ajuste a la utilidad del ejercicio y cuánto al capital contable.
            decimal utilidadDelEjercicio = 0, movimientoEnCapital = 0;
            bool hayPagosAlCapital = false;

            for (int j = 0; j < ajuste.Lineas.Count; j++)
            {
                var linea = ajuste.Lineas[j];
                string? donde = $"{t}, línea {j + 1}";

                if (linea.Cargo < 0 || linea.Abono < 0)
                {
                    errores.Add(donde + ": los importes no pueden ser negativos.");
                    continue;
                }

                if (linea.Cargo > 0 && linea.Abono > 0)
                {
                    errores.Add(donde + ": trae cargo y abono a la vez; usa una línea para cada uno.");
                    continue;
                }

                // Set before the account checks, so a line with an amount still counts even if its
                // account is rejected. Zero-amount lines pass through but still need a valid
                // account.
                if (linea.Cargo > 0 || linea.Abono > 0) hayPagosAlCapital = true;

                if (string.IsNullOrWhiteSpace(linea.Cuenta))
                {
                    errores.Add(donde + ": falta el código de la cuenta.");
                    continue;
                }

                if (!cuentas.TryGetValue(ConsultaContable.NormalizarCodigo(linea.Cuenta), out var cuenta))
                {
                    errores.Add($"{donde}: la cuenta {linea.Cuenta.Trim()} no existe en la contabilidad {alias}.");
                    continue;
                }

                // A CtaMayor of 4 is rejected even when Afectable is true.
                if (!cuenta.Afectable || cuenta.CtaMayor == 4)
                {
                    // Una cuenta de mayor o un título no se puede afectar.
                    errores.Add($"{donde}: la cuenta {linea.Cuenta.Trim()} no es afectable (es una cuenta de mayor o un título); usa una subcuenta afectable.");
                    continue;
                }

                sumaCargos += linea.Cargo;
                sumaAbonos += linea.Abono;

                // El abono neto (abono menos cargo) es lo que se mueve en la utilidad o en el capital, según la cuenta.
                decimal neto = linea.Abono - linea.Cargo;
                switch (EfectoPorCuenta(cuenta, porId))
                {
                    case EfectoAjuste.Capital:
                        movimientoEnCapital += neto;
                        break;
                    case EfectoAjuste.UtilidadYCapital:
                        utilidadDelEjercicio += neto;
                        movimientoEnCapital += neto;
                        break;
                }

                lineas.Add(new LineaAjuste(CruceContable.FormatearCodigo(cuenta.Codigo.Trim(), catalogo.Mascarilla),
                    cuenta.Nombre.Trim(), linea.Cargo, linea.Abono));
            }

            // Only when lines exist, so an empty adjustment reports just "no trae líneas".
            if (ajuste.Lineas.Count > 0 && !hayPagosAlCapital)
                errores.Add(t + " no trae ninguna línea con importe.");

            // Lines rejected earlier are left out of both sums. The balance check therefore runs
            // only when this adjustment has no errors yet, so it never reports a mismatch that a
            // rejected line caused.
            if (errores.Count == erroresDeEste && Math.Abs(sumaCargos - sumaAbonos) > Tolerancia)
                errores.Add($"{t} no cuadra: cargos por {GeneradorWordAnalisis.Importe(sumaCargos)} y abonos por {GeneradorWordAnalisis.Importe(sumaAbonos)}.");

            if (errores.Count == erroresDeEste)
                validos.Add(new AjustePropuesto(ajuste.Motivo.Trim(), lineas, Math.Round(utilidadDelEjercicio, 2), Math.Round(movimientoEnCapital, 2)));
        }

        // All or nothing. A single error in any adjustment discards every valid one, and only the
        // errors are returned.
        return errores.Count == 0
            ? new ResultadoValidacionAjustes(validos, Array.Empty<string>())
            : new ResultadoValidacionAjustes(Array.Empty<AjustePropuesto>(), errores);
    }

    /// <summary>
    /// A qué componente del capital contable le pega un ajuste con esta cuenta. Se clasifica por el código agrupador
    /// del SAT, tomado de la cuenta o, si no lo tiene, de la primera cuenta superior que lo tenga; sin agrupador, por
    /// el tipo de la cuenta.
    /// </summary>
    private static EfectoAjuste EfectoPorCuenta(CuentaCatalogoContable cuenta,
        IReadOnlyDictionary<int, CuentaCatalogoContable> porId)
    {
        var actual = cuenta;
        string codigoAgrupador = actual.CodigoAgrupador;
        // Walks up at most 30 parents, so a cycle in IdCuentaSuperior cannot loop forever. It also
        // stops at a parent that is missing from the catalogue.
        for (int salto = 0; salto < 30 && string.IsNullOrWhiteSpace(codigoAgrupador); salto++)
        {
            if (actual.IdCuentaSuperior is not int padre || !porId.TryGetValue(padre, out var superior)) break;
            actual = superior;
            codigoAgrupador = actual.CodigoAgrupador;
        }

        var bg = EstadosFinancieros.Nivel1De(codigoAgrupador);
        if (bg is >= 401 and <= 799) return EfectoAjuste.UtilidadYCapital;
        if (bg is >= 301 and <= 399) return EfectoAjuste.Capital;
        // Activo y pasivo: no le pega al capital.
        if (bg is >= 101 and <= 299) return EfectoAjuste.Ninguno;

        // Sin agrupador en toda la jerarquía, por el tipo de la cuenta.
        char tipo = string.IsNullOrWhiteSpace(cuenta.Tipo) ? ' ' : char.ToUpperInvariant(cuenta.Tipo.Trim()[0]);
        return tipo is 'G' or 'H' ? EfectoAjuste.UtilidadYCapital
             : tipo is 'E' or 'F' ? EfectoAjuste.Capital
             : EfectoAjuste.Ninguno;
    }
}
