using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using DescargaXML.Core.Servicios;

namespace DescargaXML.Core.Contabilizacion;

/// <summary>
/// Cruza los movimientos de un estado de cuenta contra los movimientos ya registrados en la cuenta
/// de banco y contra los CFDI de pago que pertenecen a esa cuenta.
/// </summary>
/// <remarks>
/// Solo hace el cruce en memoria: los movimientos, los pagos y los registrados entran ya leídos.
/// </remarks>
public static class ConciliadorBancario
{
    /// <summary>
    /// Movimientos registrados en la ct: se aceptan hasta 3 días antes o 3 después de la fecha del
    /// banco, según la fecha del registrado (<see cref="DescargaXML.Core.Servicios.MovimientoContable.FechaMovimiento"/>
    /// si trae y si no <see cref="DescargaXML.Core.Servicios.MovimientoContable.FechaPoliza"/>).
    /// </summary>
    public const int DiasRegistrado = 3;

    /// <summary>
    /// Pagos del tipo por omisión: hasta 3 días antes o 3 después de la fecha del banco.
    /// </summary>
    public const int DiasComplemento = 3;

    /// <summary>
    /// PUE: el banco puede registrar el movimiento hasta 2 días antes de la fecha del pago...
    /// </summary>
    public const int DiasPueAntes = 2;

    /// <summary>
    /// ...y hasta 10 días después.
    /// </summary>
    public const int DiasPueDespues = 10;

    /// <summary>
    /// Si hay más de 25 CFDI elegibles del mismo RFC para un movimiento, no se buscan combinaciones
    /// para ese RFC.
    /// </summary>
    public const int MaximoCandidatosPorRfc = 25;

    /// <summary>
    /// Una combinación no lleva más de 5 pagos.
    /// </summary>
    public const int MaximoPagosPorCombinacion = 5;

    /// <summary>
    /// Sums of a single payment are found by PagosUnicos, so combinations start at two.
    /// </summary>
    private const int MinimoPagosPorCombinacion = 2;
    private const int LongitudMinimaPalabraNombre = 4;

    /// <summary>
    /// These are shared empty lists, reused by every result that carries no UUIDs or no options.
    /// </summary>
    private static readonly IReadOnlyList<string> SinUuids = [];
    private static readonly IReadOnlyList<OpcionConciliacion> SinOpciones = [];

    /// <summary>
    /// Concilia los movimientos de un estado de cuenta contra candidatos y registrados: primero las
    /// decisiones del usuario y luego, para cada movimiento, ya-registrado, pagos únicos y
    /// combinaciones, con desempate por el texto de la descripción.
    /// </summary>
    /// <param name="estado">Movimientos del estado de cuenta.</param>
    /// <param name="monedaCuenta">Moneda de la cuenta: en MXN se compara el importe de los registrados
    /// y en otra moneda su importe en ME.</param>
    /// <param name="candidatos">CFDI de pago; se concilian solo los que traen
    /// <see cref="CandidatoPago.ImporteEnMonedaCuenta"/>. Un UUID repetido lanza una excepción.</param>
    /// <param name="registradosEnBanco">
    /// Movimientos de la ct que corresponden a esta cuenta; el llamador ya descartó los de otras cuentas.
    /// </param>
    /// <param name="decisiones">
    /// Resoluciones del usuario, indexadas por el número (1-based) del movimiento. Claves fuera de
    /// rango se ignoran con un aviso; una decisión que no se puede aplicar deja el movimiento en error
    /// con el motivo.
    /// </param>
    public static ResultadoConciliacion Conciliar(
        EstadoCuentaExtraido estado,
        string monedaCuenta,
        IReadOnlyList<CandidatoPago> candidatos,
        IReadOnlyList<MovimientoContable> registradosEnBanco,
        IReadOnlyDictionary<int, DecisionConciliacion>? decisiones = null)
    {
        ArgumentNullException.ThrowIfNull(estado);
        ArgumentNullException.ThrowIfNull(estado.Movimientos);
        ArgumentNullException.ThrowIfNull(monedaCuenta);
        ArgumentNullException.ThrowIfNull(candidatos);
        ArgumentNullException.ThrowIfNull(registradosEnBanco);

        // El mismo UUID no puede ocupar dos renglones de la corrida: una factura no se paga dos veces.
        var duplicado = candidatos.GroupBy(c => c.Uuid, StringComparer.OrdinalIgnoreCase)
                                  .FirstOrDefault(g => g.Count() > 1);
        // UUIDs that differ only in letter case count as repeated. The check runs before any
        // matching starts.
        if (duplicado is not null)
        {
            throw new ArgumentException($"El UUID {duplicado.Key} aparece más de una vez entre los pagos.", nameof(candidatos));
        }

        // A new Corrida is created for each call, so the used flags never carry over between
        // calls.
        return new Corrida(estado.Movimientos, monedaCuenta, candidatos, registradosEnBanco).Ejecutar(decisiones);
    }

    /// <summary>
    /// Varias candidatas con el mismo importe: gana la que aparece en la descripción, por RFC o por
    /// nombre. La salida normal es que <paramref name="opciones"/> queda con una sola.
    /// </summary>
    private static List<Opcion> Desempatar(List<Opcion> opciones, string descripcion)
    {
        string descripcionNormalizada = SinAcentosMayusculas(descripcion ?? string.Empty);
        string descripcionCompacta = SinEspacios(descripcionNormalizada);

        // The RFC is compared against the text with spaces removed, so an RFC split by spaces in
        // the description still matches.
        List<Opcion> porTexto = opciones.Where(o => CoincideRfc(o.Rfc, descripcionCompacta) || CoincideNombre(o.Nombre, descripcionNormalizada)).ToList();

        // Si ninguna aparece en el texto, manda la lista entera y queda Ambiguo: no se adivina.
        return porTexto.Count > 0 ? porTexto : opciones;
    }

    private static bool CoincideRfc(string rfc, string descripcionCompacta)
    {
        string limpio = SinEspacios(SinAcentosMayusculas(rfc));
        // Contains with an empty string is always true, so an RFC that cleans down to nothing
        // would otherwise match every description.
        return limpio.Length > 0 && descripcionCompacta.Contains(limpio, StringComparison.Ordinal);
    }

    private static bool CoincideNombre(string? nombre, string descripcionNormalizada)
    {
        if (string.IsNullOrWhiteSpace(nombre))
        {
            return false;
        }

        return Regex.Split(SinAcentosMayusculas(nombre), "[^A-Z0-9]+")
                    .Any(p => p.Length >= LongitudMinimaPalabraNombre && descripcionNormalizada.Contains(p, StringComparison.Ordinal));
    }

    /// <summary>
    /// Todas las sumas de entre 2 y 5 pagos de <paramref name="centavos"/> que dan
    /// <paramref name="objetivo"/>, cada combinación sin elementos repetidos y con sus posiciones en
    /// orden ascendente. <c>suma + centavos[i] &gt; objetivo</c> corta el recorrido: es válido porque
    /// los importes vienen ordenados de menor a mayor y todo lo que sigue es igual o mayor.
    /// </summary>
    private static List<int[]> BuscarSumas(long[] centavos, long objetivo)
    {
        List<int[]> hallados = [];
        List<int> elegidos = [];

        void Recorrer(int inicio, long suma)
        {
            // Reaching the target ends the branch even with one element, because one-payment sums
            // are left to PagosUnicos. Example: amounts 300.00, 500.00 and 800.00 with target
            // 800.00 yield only positions {0,1}.
            if (suma == objetivo)
            {
                if (elegidos.Count >= MinimoPagosPorCombinacion)
                {
                    hallados.Add([.. elegidos]);
                }
                return;
            }

            // At five elements the branch stops even if the sum is still short.
            if (elegidos.Count == MaximoPagosPorCombinacion)
            {
                return;
            }

            for (int i = inicio; i < centavos.Length; i++)
            {
                if (suma + centavos[i] > objetivo)
                {
                    // Ordenados, todo lo que sigue también se pasa.
                    break;
                }

                elegidos.Add(i);
                Recorrer(i + 1, suma + centavos[i]);
                elegidos.RemoveAt(elegidos.Count - 1);
            }
        }

        Recorrer(0, 0);
        return hallados;
    }

    /// <summary>
    /// Tipo por omisión: hasta 3 días de diferencia en cualquier sentido. Los demás: el pago puede ser
    /// hasta 10 días anterior o 2 posterior a la fecha del banco.
    /// </summary>
    private static bool EnVentana(CandidatoPago c, DateOnly fechaBanco)
    {
        // A positive value means the bank date is after the payment. For a non-default type, a
        // payment dated the 10th accepts bank dates from the 8th to the 20th.
        int dias = fechaBanco.DayNumber - c.Fecha.DayNumber;
        return c.Tipo switch
        {
            TipoPagoCfdi.Complemento => Math.Abs(dias) <= DiasComplemento,
            _ => dias >= -DiasPueAntes && dias <= DiasPueDespues
        };
    }

    private static bool EmpataImporte(decimal? importe, decimal objetivo)
        => importe.HasValue && Redondeo(importe.Value) == Redondeo(objetivo);

    private static DateOnly? FechaRegistrada(MovimientoContable r)
    {
        // FechaMovimiento takes precedence over FechaPoliza. The time of day is dropped, so
        // windows count whole days.
        DateTime? fecha = r.FechaMovimiento ?? r.FechaPoliza;
        return fecha.HasValue ? DateOnly.FromDateTime(fecha.Value) : (DateOnly?)null;
    }

    private static PolizaConciliada PolizaDe(MovimientoContable r) => new(r.IdPoliza, r.TipoPoliza, r.Folio, r.GuidPoliza, r.Referencia);

    private static string ClaveRfc(string rfc) => SinEspacios(SinAcentosMayusculas(rfc));

    private static string SinEspacios(string texto) => new([.. texto.Where(c => !char.IsWhiteSpace(c))]);

    /// <summary>
    /// Mayúsculas sin diacríticos: se descompone el texto y se descartan las marcas no espaciadas.
    /// </summary>
    private static string SinAcentosMayusculas(string texto)
    {
        // FormD splits accented letters into a base letter plus a mark. Once the marks are
        // dropped, "Peña" ends as "PENA".
        string descompuesto = texto.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(descompuesto.Length);
        foreach (char ch in descompuesto)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
            {
                sb.Append(ch);
            }
        }
        return sb.ToString().ToUpperInvariant();
    }

    /// <summary>
    /// Centavos enteros del importe redondeado a dos decimales, para sumar en
    /// <see cref="BuscarSumas"/> con aritmética entera.
    /// </summary>
    private static long Centavos(decimal valor) => (long)(Redondeo(valor) * 100m);

    /// <summary>
    /// Midpoints round away from zero: 2.345 becomes 2.35, where the default banker's rounding
    /// gives 2.34.
    /// </summary>
    private static decimal Redondeo(decimal valor) => Math.Round(valor, 2, MidpointRounding.AwayFromZero);

    private static string Texto(SentidoMovimientoBanco sentido) => sentido switch
    {
        SentidoMovimientoBanco.Cargo => "cargo",
        _ => "abono",
    };

    /// <summary>
    /// "$1,112.50"; un negativo sale "-$1,112.50", con el signo delante de '$'.
    /// </summary>
    private static string Pesos(decimal valor)
    {
        decimal redondeado = Redondeo(valor);
        string monto = FormattableString.Invariant($"${Math.Abs(redondeado):N2}");
        return redondeado < 0 ? "-" + monto : monto;
    }

    /// <summary>
    /// Estado mutable de una corrida. Primero se aplican las decisiones del usuario; luego cada
    /// movimiento restante, en orden de fecha, busca un registrado de la ct, después un pago único,
    /// después una combinación de pagos del mismo RFC, y desempata por la descripción. Una sola opción
    /// concilia; varias dejan el movimiento Ambiguo; ninguna lo deja sin soporte.
    /// </summary>
    private sealed class Corrida(
        IReadOnlyList<MovimientoEstadoCuenta> movimientos,
        string moneda,
        IReadOnlyList<CandidatoPago> candidatos,
        IReadOnlyList<MovimientoContable> registrados)
    {
        private readonly bool[] _candidatoUsado = new bool[candidatos.Count];
        private readonly bool[] _registradoUsado = new bool[registrados.Count];
        private readonly MovimientoConciliado?[] _resueltos = new MovimientoConciliado?[movimientos.Count];

        // Pagos que aparecieron en opciones de un movimiento ambiguo: no se listan como sin movimiento.
        private readonly HashSet<int> _enAmbiguo = [];

        private readonly List<string> _avisos = [];

        public ResultadoConciliacion Ejecutar(IReadOnlyDictionary<int, DecisionConciliacion>? decisiones)
        {
            // Payments with no amount in the account currency can never match, either
            // automatically or through a user decision.
            int sinImporteME = candidatos.Count(c => c.ImporteEnMonedaCuenta is null);
            if (sinImporteME > 0)
            {
                _avisos.Add(FormattableString.Invariant($"{sinImporteME:N0} pago(s) no se pueden expresar en la moneda de la cuenta ({moneda}) y no empatan."));
            }

            int sinFecha = registrados.Count(r => FechaRegistrada(r) is null);
            if (sinFecha > 0)
            {
                _avisos.Add(FormattableString.Invariant($"{sinFecha:N0} movimiento(s) de la ct no tienen fecha y no se cruzan con el banco."));
            }

            // Decisiones explícitas primero: la llave es el número exacto del movimiento. Luego el resto
            // por fecha estable, no en el orden de las claves del diccionario.
            if (decisiones is not null)
            {
                // Keys are taken in ascending order. When two decisions name the same UUID, the
                // lower-numbered movement takes it and the other ends in Error.
                foreach ((int numero, DecisionConciliacion decision) in decisiones.OrderBy(kv => kv.Key))
                {
                    if (numero < 1 || numero > movimientos.Count)
                    {
                        _avisos.Add(FormattableString.Invariant($"La decisión del movimiento {numero} no existe en el estado de cuenta; se ignora."));
                        continue;
                    }

                    _resueltos[numero - 1] = AplicarDecision(numero - 1, decision);
                }
            }

            // Movements with earlier dates claim payments and registered entries first. ThenBy
            // keeps same-day movements in statement order, so results are repeatable.
            foreach (int i in Enumerable.Range(0, movimientos.Count).OrderBy(i => movimientos[i].Fecha).ThenBy(i => i))
            {
                // The ref writes the result straight into the array.
                ref MovimientoConciliado? slot = ref _resueltos[i];
                if (slot is not null) continue;

                slot = Automatico(i);
            }

            // Every slot is filled by this point, because the loop above visits every index and
            // fills each one that is still null.
            List<MovimientoConciliado> emparejados = _resueltos.Select(r => r!).ToList();
            // Unmatched payments are those neither taken by a match nor offered in an ambiguous
            // option.
            List<CandidatoPago> enBanco = Enumerable.Range(0, candidatos.Count)
                                                    .Where(k => !_candidatoUsado[k] && !_enAmbiguo.Contains(k))
                                                    .Select(k => candidatos[k])
                                                    .ToList();

            return new ResultadoConciliacion(emparejados, enBanco, _avisos);
        }

        /// <summary>
        /// No lanza: una decisión que no se puede aplicar deja el movimiento en
        /// <see cref="EstadoConciliacionMovimiento.Error"/> con el motivo, y el resto se procesa.
        /// </summary>
        private MovimientoConciliado AplicarDecision(int i, DecisionConciliacion decision)
        {
            MovimientoEstadoCuenta mov = movimientos[i];

            if (decision.EsSinSoporte)
            {
                return Resultado(i, EstadoConciliacionMovimiento.SinSoporte, SinUuids, null, SinOpciones, "Marcado como sin soporte por el usuario.");
            }

            if (decision.Uuids.Count == 0)
            {
                return Fallo(i, "La decisión no trae UUID ni \"sin soporte\".");
            }

            // Without this check, BuscarLibre would return the same free index twice, because
            // nothing is marked until every UUID is found.
            var repetido = decision.Uuids.GroupBy(u => u, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
            if (repetido is not null)
            {
                return Fallo(i, "El UUID " + repetido.Key + " aparece repetido en la decisión.");
            }

            // Se ubican TODOS los slots antes de marcar cualquiera: si uno falla, no se queda nada
            // quemado y la decisión se puede corregir con el mismo estado.
            List<int> elegidos = [];
            // User decisions are checked only for direction, free status and total. The date
            // window does not apply to them.
            foreach (string uuid in decision.Uuids)
            {
                int k = BuscarLibre(uuid, mov.Sentido);
                if (k < 0)
                {
                    return Fallo(i, $"El UUID {uuid} no está entre los pagos libres con sentido {Texto(mov.Sentido)}.");
                }

                elegidos.Add(k);
            }

            if (elegidos.Any(k => !candidatos[k].ImporteEnMonedaCuenta.HasValue))
            {
                return Fallo(i, "Alguno de los pagos no se puede expresar en la moneda de la cuenta.");
            }

            decimal suma = elegidos.Sum(k => candidatos[k].ImporteEnMonedaCuenta!.Value);
            // Both sides are rounded after summing, so the total is compared to the cent, not each
            // payment on its own.
            if (Redondeo(suma) != Redondeo(mov.Importe))
            {
                return Fallo(i, $"Los UUID suman {Pesos(suma)} y el movimiento es {Pesos(mov.Importe)}.");
            }

            foreach (int k in elegidos)
            {
                _candidatoUsado[k] = true;
            }

            return Resultado(i, EstadoConciliacionMovimiento.Conciliado, elegidos.Select(k => candidatos[k].Uuid).ToList(), null, SinOpciones, null);
        }

        private MovimientoConciliado Automatico(int i)
        {
            MovimientoEstadoCuenta mov = movimientos[i];

            // A registered entry ends the search, so payments are never looked at for this
            // movement.
            int indiceRegistrado = BuscarRegistrado(mov);
            if (indiceRegistrado >= 0)
            {
                _registradoUsado[indiceRegistrado] = true;
                return Resultado(i, EstadoConciliacionMovimiento.Conciliado, SinUuids, PolizaDe(registrados[indiceRegistrado]), SinOpciones, null);
            }

            // Combinations are tried only when no single payment matches, so a single match always
            // wins over any sum.
            List<Opcion> opciones = PagosUnicos(mov);
            if (opciones.Count == 0)
            {
                opciones = Combinaciones(i, mov);
            }

            if (opciones.Count == 0)
            {
                return Resultado(i, EstadoConciliacionMovimiento.SinSoporte, SinUuids, null, SinOpciones, "Ningún pago libre empata por sentido, importe y fecha.");
            }

            opciones = Desempatar(opciones, mov.Descripcion);

            if (opciones.Count == 1)
            {
                Opcion unica = opciones[0];
                foreach (int k in unica.Indices)
                {
                    _candidatoUsado[k] = true;
                }
                return Resultado(i, EstadoConciliacionMovimiento.Conciliado, unica.Uuids, null, SinOpciones, null);
            }

            // Ambiguous options reserve nothing. Their payments stay free for later movements and
            // are only kept out of the unmatched list.
            foreach (Opcion opcion in opciones)
            {
                _enAmbiguo.UnionWith(opcion.Indices);
            }
            return Resultado(
                i,
                EstadoConciliacionMovimiento.Ambiguo,
                SinUuids,
                null,
                opciones.Select(o => new OpcionConciliacion(o.Uuids, o.Rfc)).ToList(),
                $"Hay {opciones.Count} opciones que empatan; el usuario debe elegir una.");
        }

        /// <summary>
        /// El que más se acerca dentro de 3 días; en empate, la primera ocurrencia del listado.
        /// Un cargo en la ct corresponde a un abono en el banco.
        /// </summary>
        private int BuscarRegistrado(MovimientoEstadoCuenta mov)
        {
            int mejor = -1;
            int mejorDias = int.MaxValue;
            for (int k = 0; k < registrados.Count; k++)
            {
                if (_registradoUsado[k])
                {
                    continue;
                }

                MovimientoContable registrado = registrados[k];
                DateOnly? fecha = FechaRegistrada(registrado);
                // A cargo in the ct pairs with an abono on the statement, and an abono with a
                // cargo.
                if (fecha is null || registrado.Cargo != (mov.Sentido == SentidoMovimientoBanco.Abono))
                {
                    continue;
                }

                if (Redondeo(ImporteRegistrado(registrado)) != Redondeo(mov.Importe))
                {
                    continue;
                }

                int dias = Math.Abs(fecha.Value.DayNumber - mov.Fecha.DayNumber);
                // Strict less-than keeps the first entry found when two are equally close.
                if (dias <= DiasRegistrado && dias < mejorDias)
                {
                    mejor = k;
                    mejorDias = dias;
                }
            }
            return mejor;
        }

        /// <summary>
        /// Cada pago libre del sentido y en la ventana que empata el importe en moneda de la cuenta es
        /// una opción de un solo pago. No se limita por RFC.
        /// </summary>
        private List<Opcion> PagosUnicos(MovimientoEstadoCuenta mov)
        {
            List<Opcion> resultado = [];
            for (int k = 0; k < candidatos.Count; k++)
            {
                if (!_candidatoUsado[k] && Elegible(k, mov) && EmpataImporte(candidatos[k].ImporteEnMonedaCuenta, mov.Importe))
                {
                    resultado.Add(CrearOpcion([k]));
                }
            }
            return resultado;
        }

        /// <summary>
        /// De 2 a 5 pagos del mismo RFC del sentido y en la ventana que suman el importe. Se agrupan
        /// por RFC en mayúsculas, sin acentos ni espacios, y los grupos se recorren en orden del primer
        /// índice que contienen.
        /// </summary>
        private List<Opcion> Combinaciones(int i, MovimientoEstadoCuenta mov)
        {
            List<int> elegibles = Enumerable.Range(0, candidatos.Count)
                .Where(k => !_candidatoUsado[k] && Elegible(k, mov) && Redondeo(candidatos[k].ImporteEnMonedaCuenta!.Value) > 0)
                .ToList();

            // The target uses the same rounding as the payments. For example, 1,112.505 becomes
            // 111,251 centavos.
            long objetivo = Centavos(mov.Importe);
            List<Opcion> resultado = [];

            foreach (IGrouping<string, int> grupo in elegibles.GroupBy(k => ClaveRfc(candidatos[k].RfcContraparte))
                                                              .OrderBy(g => g.Min()))
            {
                List<int> delGrupo = grupo.ToList();
                // The cap bounds the search. With 25 candidates there are at most 300 + 2,300 +
                // 12,650 + 53,130 = 68,380 subsets of two to five.
                if (delGrupo.Count > MaximoCandidatosPorRfc)
                {
                    string rfc = candidatos[delGrupo[0]].RfcContraparte;
                    _avisos.Add(FormattableString.Invariant($"Movimiento {i + 1}: hay {delGrupo.Count} CFDI del RFC {rfc} entre los candidatos; no se buscan combinaciones para ese RFC (máximo {MaximoCandidatosPorRfc})."));
                    continue;
                }
                if (delGrupo.Count < MinimoPagosPorCombinacion)
                {
                    continue;
                }

                // Orden ascendente de importe, desempate por índice: BuscarSumas poda con este orden.
                int[] ordenados = [.. delGrupo.OrderBy(k => Centavos(candidatos[k].ImporteEnMonedaCuenta!.Value)).ThenBy(k => k)];
                long[] centavos = ordenados.Select(k => Centavos(candidatos[k].ImporteEnMonedaCuenta!.Value)).ToArray();

                // Cada subconjunto sale una sola vez; los índices de cada opción se ordenan de menor a mayor.
                foreach (int[] eleccion in BuscarSumas(centavos, objetivo))
                {
                    int[] cuales = [.. eleccion.Select(p => ordenados[p]).OrderBy(k => k)];
                    resultado.Add(CrearOpcion(cuales));
                }
            }
            return resultado;
        }

        private bool Elegible(int k, MovimientoEstadoCuenta mov)
            => candidatos[k].Sentido == mov.Sentido
            && candidatos[k].ImporteEnMonedaCuenta.HasValue
            && EnVentana(candidatos[k], mov.Fecha);

        private int BuscarLibre(string uuid, SentidoMovimientoBanco sentido)
        {
            for (int k = 0; k < candidatos.Count; k++)
            {
                if (!_candidatoUsado[k] && candidatos[k].Sentido == sentido && string.Equals(candidatos[k].Uuid, uuid, StringComparison.OrdinalIgnoreCase))
                {
                    return k;
                }
            }
            return -1;
        }

        private Opcion CrearOpcion(IReadOnlyList<int> indices)
        {
            // El RFC es el del primer pago; el nombre, el primero no vacío entre los pagos de la opción.
            CandidatoPago primero = candidatos[indices[0]];
            string? nombre = indices.Select(k => candidatos[k].NombreContraparte).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n));
            return new Opcion(indices, indices.Select(k => candidatos[k].Uuid).ToList(), primero.RfcContraparte, nombre);
        }

        private MovimientoConciliado Resultado(
            int i, EstadoConciliacionMovimiento estado, IReadOnlyList<string> uuids, PolizaConciliada? poliza,
            IReadOnlyList<OpcionConciliacion> opciones, string? motivo)
            => new(i + 1, movimientos[i], estado, uuids, poliza, opciones, motivo);

        private MovimientoConciliado Fallo(int i, string motivo) => Resultado(i, EstadoConciliacionMovimiento.Error, SinUuids, null, SinOpciones, motivo);

        /// <summary>
        /// Importe del registrado en la moneda de la cuenta: en MXN, <c>Importe</c>; en otra moneda,
        /// <c>ImporteME</c>.
        /// </summary>
        private decimal ImporteRegistrado(MovimientoContable r)
            => string.Equals(moneda, "MXN", StringComparison.OrdinalIgnoreCase) ? r.Importe : r.ImporteME;
    }

    /// <summary>
    /// Una opción de conciliación: índices y UUID de sus pagos, y RFC y nombre de la contraparte.
    /// </summary>
    private sealed record Opcion(IReadOnlyList<int> Indices, IReadOnlyList<string> Uuids, string Rfc, string? Nombre);
}
