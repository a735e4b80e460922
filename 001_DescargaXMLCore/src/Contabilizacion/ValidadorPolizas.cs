using System.Globalization;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Servicios;

namespace DescargaXML.Core.Contabilizacion;

/// <summary>
/// El paso 1.5: comprueba cada póliza armada con lo que hay en la base destino elegida y separa
/// las que pasan de las rechazadas. Puro — sin EF ni SQL; recibe el catálogo, los proveedores, los
/// segmentos y los CFDI ya consultados. La capa de aplicación llena los datos y escribe
/// el resultado.
///
/// <para>Qué revisa (orden fijado en el plan):</para>
/// <list type="number">
///   <item>cuadre: cargos igual a abonos;</item>
///   <item>cada cuenta del asiento (y la de los renglones I y V) existe, es afectable y no está
///         de baja — un error aquí se corrige en CONTPAQi, el texto sugiere ese camino;</item>
///   <item>la cuenta y el segmento se llevan como dice el perfil: hay segmento donde debe y no lo
///         hay donde no debe;</item>
///   <item>cada CFDI que la póliza menciona existe en la base elegida, su emisor o su receptor es
///         la empresa (los CFDI de nómina sólo cuentan si la empresa es su emisor), está vigente,
///         no es de traslado (T), no está cancelado en el SAT y aún no está en la contabilidad;</item>
///   <item>el código del proveedor del renglón I y del V existe y no está de baja; el RFC (o
///         IdFiscal si es extranjero) del renglón V coincide con el del catálogo, salvo genérico.</item>
/// </list>
///
/// <para>La póliza acepta varios CFDI: en la prorrateada son UUIDs separados por comas y en la
/// detallada son líneas. De ahí se revisa cada uno — así lo confirmó el equipo el 2026-10-06 y la
/// validación lo encierra en esta clase.</para>
///
/// <para>Los faltantes vienen en el formato que el portal ya usa (<c>Item</c>/<c>Requerimiento</c>),
/// para mostrarlos igual que las facturas de proveedor que faltan.</para>
/// </summary>
public static class ValidadorPolizas
{
    /// <summary>Se repite en cada póliza cuyo proveedor no existe en la base elegida: es el aviso
    /// de todo el flujo — el proveedor se registra en el catálogo (paso 2) y se importa después.</summary>
    public const string MotivoProveedorInexistente =
        "registra al proveedor en el padrón (paso 2) antes de importar";

    /// <summary>Proveedor del catálogo — el RFC capturado en CONTPAQi no coincide con el de la póliza.</summary>
    public const string MotivoOtroRfc = "tiene otro RFC en CONTPAQi";

    /// <summary>Proveedor extranjero del catálogo — la clave IdFiscal no coincide con el de la póliza.</summary>
    public const string MotivoOtroIdFiscal = "tiene otro IdFiscal en CONTPAQi";

    public const string MotivoProveedorDeBaja = "está de baja en CONTPAQi";

    /// <summary>
    /// Each policy is judged on its own, and all five checks always run without stopping at the
    /// first failure, so a rejected policy lists every problem at once. Accepted policies keep
    /// their input order. An empty list gives two empty results.
    /// </summary>
    public static ResultadoArmado Validar(IReadOnlyList<PolizaArmada> polizas, ContextoValidacionPolizas contexto)
    {
        ArgumentNullException.ThrowIfNull(polizas);
        ArgumentNullException.ThrowIfNull(contexto);

        // The index is built once per call and shared by every policy. When codes or UUIDs repeat
        // in the context, the first entry wins.
        var indice = new Indice(contexto);
        var aimportar = new List<PolizaArmada>();
        var rechazadas = new List<PolizaRechazada>();

        foreach (var poliza in polizas)
        {
            var hallazgos = new List<Hallazgo>();
            // The order of these calls fixes the order of the reasons in the rejection text.
            RevisarCuadre(poliza, hallazgos);
            RevisarCuentas(poliza, indice, hallazgos);
            RevisarSegmentos(poliza, indice, hallazgos);
            RevisarCfdis(poliza, contexto, indice, hallazgos);
            RevisarProveedores(poliza, indice, hallazgos);

            if (hallazgos.Count == 0)
            {
                aimportar.Add(poliza);
                continue;
            }

            // Distinct removes repeated reasons. For example, the same missing account in three
            // movements shows once, as "la cuenta 1101 no existe".
            var motivo = string.Join("; ", hallazgos.Select(h => h.Motivo).Distinct());
            // The shortfalls the assembly already recorded come first, followed by those found
            // here.
            var faltantes = poliza.Faltantes
                .Concat(hallazgos.Select(h => h.Faltante))
                .Distinct()
                .ToList();
            rechazadas.Add(new PolizaRechazada(poliza.Uuids.ToList(), motivo, faltantes));
        }

        return new ResultadoArmado(aimportar, rechazadas);
    }

    private static void RevisarCuadre(PolizaArmada p, List<Hallazgo> hallazgos)
    {
        var cargos = p.Movimientos.Where(m => m.Cargo).Sum(m => m.Importe);
        var abonos = p.Movimientos.Where(m => !m.Cargo).Sum(m => m.Importe);
        // Each total is rounded to cents before comparing. Cargos of 100.004 and abonos of 100.001
        // both become 100.00 and pass. Decimal Math.Round rounds midpoints to even.
        if (Math.Round(cargos, 2) == Math.Round(abonos, 2)) return;

        // No se cuadra a la fuerza (un renglón a 0): pega con la política del armado y deja que el
        // contador vea la diferencia y la ajuste él.
        hallazgos.Add(new Hallazgo(
            $"la póliza no cuadra: cargos {Importe(cargos)}, abonos {Importe(abonos)}",
            new FaltanteContabilizacion("cuadre", $"diferencia de {Importe(cargos - abonos)}; no se cuadra a la fuerza")));
    }

    private static void RevisarCuentas(PolizaArmada p, Indice ix, List<Hallazgo> hallazgos)
    {
        foreach (var m in p.Movimientos)
        {
            // Zero-amount movements are still checked for their account here, though
            // RevisarSegmentos skips them.
            RevisarCuenta(m.CodigoCuenta, $"cuenta de {ArmadoComun.NombrePapel(m.Papel)}", ix, hallazgos);
        }
        foreach (var i in p.Impuestos)
        {
            if (!string.IsNullOrWhiteSpace(i.CodigoCuenta))
                RevisarCuenta(i.CodigoCuenta, "cuenta del renglón I (banco)", ix, hallazgos);
        }
        foreach (var d in p.DevolucionesIva)
        {
            RevisarCuenta(d.CodigoCuenta, "cuenta del renglón V (banco)", ix, hallazgos);
        }
    }

    private static void RevisarCuenta(string? codigo, string dato, Indice ix, List<Hallazgo> hallazgos)
    {
        var c = Limpia(codigo);
        if (c is null)
        {
            hallazgos.Add(new Hallazgo(
                $"falta la {dato}",
                new FaltanteContabilizacion(dato, "la póliza no trae la cuenta")));
            return;
        }
        // Account codes are only trimmed, and the lookup is ordinal, so "abc" and "ABC" are
        // different accounts. UUIDs and segments are uppercased instead.
        if (!ix.Cuentas.TryGetValue(c, out var cuenta))
        {
            hallazgos.Add(new Hallazgo(
                $"la cuenta {c} no existe",
                new FaltanteContabilizacion($"cuenta {c}", "no está en el catálogo de la base elegida")));
            return;
        }
        // Checks run in the order exists, then afectable, then baja. The early return means a
        // title account that is also de baja reports only that it is not afectable.
        if (!cuenta.Afectable)
        {
            hallazgos.Add(new Hallazgo(
                $"la cuenta {c} no es afectable",
                new FaltanteContabilizacion($"cuenta {c}", "es una cuenta de título o acumulativa")));
            return;
        }
        if (cuenta.EsBaja)
        {
            hallazgos.Add(new Hallazgo(
                $"la cuenta {c} está de baja",
                new FaltanteContabilizacion($"cuenta {c}", "está dada de baja en CONTPAQi")));
        }
    }

    private static void RevisarSegmentos(PolizaArmada p, Indice ix, List<Hallazgo> hallazgos)
    {
        foreach (var m in p.Movimientos)
        {
            // Zero-amount movements never become a partida, so their segment is not checked.
            if (m.Importe == 0) continue; // no se arma la partida
            var c = Limpia(m.CodigoCuenta);
            // A blank or unknown account was already reported by RevisarCuentas, so it is not
            // reported twice.
            if (c is null || !ix.Cuentas.TryGetValue(c, out var cuenta)) continue; // tema aparte

            var segmento = Limpia(m.Segmento);
            if (cuenta.SegmentoEnMovimientos && segmento is null)
            {
                hallazgos.Add(new Hallazgo(
                    $"la cuenta {c} lleva segmento de negocio en CONTPAQi; indica cuál",
                    new FaltanteContabilizacion($"segmento de la cuenta {c}", "la cuenta exige segmento y el movimiento no trae uno")));
            }
            else if (!cuenta.SegmentoEnMovimientos && segmento is not null)
            {
                hallazgos.Add(new Hallazgo(
                    $"la cuenta {c} no lleva segmento de negocio en CONTPAQi",
                    new FaltanteContabilizacion($"segmento de la cuenta {c}", "la cuenta no admite segmento y el movimiento trae uno")));
            }

            // Segment existence is checked even when the account rejects segments. One movement
            // can therefore add two findings.
            if (segmento is not null && !ix.Segmentos.Contains(Normalizar(segmento)))
            {
                hallazgos.Add(new Hallazgo(
                    $"el segmento {segmento} no existe en la contabilidad",
                    new FaltanteContabilizacion($"segmento {segmento}", "no está en SegmentosNegocio de la base elegida")));
            }
        }
    }

    private static void RevisarCfdis(PolizaArmada p, ContextoValidacionPolizas contexto, Indice ix, List<Hallazgo> hallazgos)
    {
        // With no UUID, a single finding is added and the per-CFDI checks are skipped.
        if (p.Uuids.Count == 0)
        {
            // Una póliza sin CFDI no entra a la contabilidad (CONTPAQi no la acepta): el armado ya
            // la mandó a faltantes porque no hay documento, o el movimiento de ingreso no trae folio.
            hallazgos.Add(new Hallazgo(
                "la póliza no trae CFDI",
                new FaltanteContabilizacion("CFDI", "no hay UUID que comprobar")));
            return;
        }

        foreach (var raw in p.Uuids)
        {
            // Messages show the normalized, uppercased UUID, not the raw text.
            var uuid = Normalizar(raw);
            if (!ix.Cfdis.TryGetValue(uuid, out var cfdi))
            {
                hallazgos.Add(new Hallazgo(
                    $"el CFDI {uuid} no existe en la base",
                    new FaltanteContabilizacion($"CFDI {uuid}", "no está entre los CFDI de la empresa")));
                continue;
            }

            var tipo = (cfdi.TipoComprobante ?? "").Trim().ToUpperInvariant();
            var rfcEmpresa = Normalizar(contexto.RfcEmpresa);
            var emisor = Normalizar(cfdi.RfcEmisor);
            var receptor = Normalizar(cfdi.RfcReceptor);

            // El CFDI debe pertenecer a la empresa de la póliza y, además, la empresa debe ser su
            // emisor o su receptor; los de nómina sólo cuentan si la empresa es el emisor.
            var esDeLaEmpresa = cfdi.EmpresaId == contexto.EmpresaId
                && (tipo == "N" ? emisor == rfcEmpresa : emisor == rfcEmpresa || receptor == rfcEmpresa);
            if (!esDeLaEmpresa)
            {
                // A nómina CFDI gets the specific message only when it belongs to this EmpresaId.
                // Otherwise the generic one is used.
                var donde = tipo == "N" && cfdi.EmpresaId == contexto.EmpresaId
                    ? $"el CFDI {uuid} es de nómina y la empresa no es su emisor"
                    : $"el CFDI {uuid} no es de la empresa";
                hallazgos.Add(new Hallazgo(donde,
                    new FaltanteContabilizacion($"CFDI {uuid}", "su emisor o receptor no es la empresa")));
            }

            // These checks do not exclude each other. One CFDI can be foreign, cancelled and
            // already posted, all at once.
            if (cfdi.EsCancelado)
            {
                hallazgos.Add(new Hallazgo(
                    $"el CFDI {uuid} está cancelado",
                    new FaltanteContabilizacion($"CFDI {uuid}", "cancelado en la base")));
            }

            if (tipo == "T")
            {
                hallazgos.Add(new Hallazgo(
                    $"el CFDI {uuid} es de traslado (T) y no se contabiliza",
                    new FaltanteContabilizacion($"CFDI {uuid}", "los traslados no entran a la contabilidad")));
            }

            // Only the first existing policy per UUID is shown, because of how PrimeroPor indexes
            // them.
            if (ix.PolizasPorUuid.TryGetValue(uuid, out var poliza))
            {
                hallazgos.Add(new Hallazgo(
                    $"el CFDI {uuid} ya tiene la póliza {poliza.TipoPoliza} {poliza.Folio} de {poliza.PeriodoTexto}",
                    new FaltanteContabilizacion($"CFDI {uuid}", "ya tiene póliza en la contabilidad; no se genera otra")));
            }
        }
    }

    private static void RevisarProveedores(PolizaArmada p, Indice ix, List<Hallazgo> hallazgos)
    {
        foreach (var i in p.Impuestos)
        {
            if (string.IsNullOrWhiteSpace(i.CodigoPersona)) continue;
            ProveedorVigente(i.CodigoPersona, ix, hallazgos);
        }

        foreach (var d in p.DevolucionesIva)
        {
            // A null result was already reported (missing, unknown or baja), so the RFC is not
            // compared.
            var proveedor = ProveedorVigente(d.CodigoProveedor, ix, hallazgos);
            if (proveedor is null) continue;

            var rfc = Normalizar(d.Rfc);
            if (ix.RfcGenericos.Contains(rfc)) continue; // XAXX/EXTxxxx/N-A: no se compara

            var codigo = proveedor.Codigo.Trim();
            // For a foreign supplier, the V row's Rfc field is compared against IdFiscal. An empty
            // IdFiscal in the catalog always mismatches.
            if (proveedor.Extranjero)
            {
                var idFiscal = Normalizar(proveedor.IdFiscal);
                if (idFiscal.Length == 0 || idFiscal != rfc)
                    hallazgos.Add(new Hallazgo(
                        $"el proveedor {codigo} tiene otro IdFiscal en CONTPAQi",
                        new FaltanteContabilizacion($"IdFiscal del proveedor {codigo}", "no coincide con el del renglón V")));
            }
            else
            {
                var rfcCatalogo = Normalizar(proveedor.Rfc);
                if (rfcCatalogo != rfc)
                    hallazgos.Add(new Hallazgo(
                        $"el proveedor {codigo} tiene otro RFC en CONTPAQi",
                        new FaltanteContabilizacion($"RFC del proveedor {codigo}", "no coincide con el del renglón V")));
            }
        }
    }

    private static ProveedorContable? ProveedorVigente(string? codigoRaw, Indice ix, List<Hallazgo> hallazgos)
    {
        var codigo = Limpia(codigoRaw);
        if (codigo is null)
        {
            hallazgos.Add(new Hallazgo(
                $"el proveedor no tiene código; {MotivoProveedorInexistente}",
                new FaltanteContabilizacion("código del proveedor en CONTPAQi", "la póliza no trae el código")));
            return null;
        }
        if (!ix.Proveedores.TryGetValue(codigo, out var proveedor))
        {
            hallazgos.Add(new Hallazgo(
                $"el proveedor {codigo} no está en CONTPAQi; {MotivoProveedorInexistente}",
                new FaltanteContabilizacion($"proveedor {codigo}", "no está en Proveedores de la base elegida")));
            return null;
        }
        // A supplier de baja returns null, so its RFC is never compared.
        if (proveedor.Baja)
        {
            hallazgos.Add(new Hallazgo(
                $"el proveedor {codigo} está de baja en CONTPAQi",
                new FaltanteContabilizacion($"proveedor {codigo}", "está dado de baja en CONTPAQi")));
            return null;
        }
        return proveedor;
    }

    /// <summary>El código o el dato a comparar llega como la base lo tiene — sin espacios de más.</summary>
    private static string? Limpia(string? valor)
        => string.IsNullOrWhiteSpace(valor) ? null : valor.Trim();

    /// <summary>Se compara en mayúsculas y sin espacios.</summary>
    private static string Normalizar(string? valor)
        => (valor ?? "").Trim().ToUpperInvariant();

    /// <summary>
    /// InvariantCulture keeps the dot separator whatever the server culture is. For example, 1234.5
    /// becomes "1234.50", with no thousands separator.
    /// </summary>
    private static string Importe(decimal valor)
        => valor.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>Lo que se revisó mal y por qué — el motivo y el faltante del portal.</summary>
    private sealed record Hallazgo(string Motivo, FaltanteContabilizacion Faltante);

    /// <summary>La imagen de la base destino, indexada para buscar sin leer la lista entera.</summary>
    private sealed class Indice
    {
        public Indice(ContextoValidacionPolizas c)
        {
            // CFDI keys are uppercased and trimmed, while account and supplier keys are only
            // trimmed. Lookups must apply the same transformation.
            Cfdis = PrimeroPor(c.Cfdis, cfdi => Normalizar(cfdi.Uuid));
            Cuentas = PrimeroPor(c.Catalogo, cuenta => Limpia(cuenta.Codigo) ?? "");
            Proveedores = PrimeroPor(c.Proveedores, proveedor => Limpia(proveedor.Codigo) ?? "");
            // Keyed by the UUID of the existing policy, and storing that policy rather than the
            // wrapper.
            PolizasPorUuid = PrimeroPor(c.PolizasExistentes, pc => Normalizar(pc.Poliza.Uuid), pc => pc.Poliza);
            RfcGenericos = c.RfcGenericos
                .Select(Normalizar)
                .Where(r => r.Length > 0)
                .ToHashSet(StringComparer.Ordinal);
            Segmentos = c.Segmentos
                .Select(s => Normalizar(s.Codigo))
                .Where(s => s.Length > 0)
                .ToHashSet(StringComparer.Ordinal);
        }

        public Dictionary<string, CfdiDescargado> Cfdis { get; }
        public Dictionary<string, CuentaCatalogoContable> Cuentas { get; }
        public Dictionary<string, ProveedorContable> Proveedores { get; }
        public Dictionary<string, PolizaCfdi> PolizasPorUuid { get; }
        public HashSet<string> RfcGenericos { get; }
        public HashSet<string> Segmentos { get; }

        private static Dictionary<string, TValor> PrimeroPor<T, TValor>(
            IEnumerable<T> items, Func<T, string> clave, Func<T, TValor> valor)
            where TValor : class
        {
            // The comparison is ordinal. TryAdd keeps the first duplicate, and empty keys are
            // dropped, so a blank code can never match an entry.
            var mapa = new Dictionary<string, TValor>(StringComparer.Ordinal);
            foreach (var item in items)
            {
                var c = clave(item);
                if (c.Length > 0)
                    mapa.TryAdd(c, valor(item));
            }
            return mapa;
        }

        private static Dictionary<string, T> PrimeroPor<T>(IEnumerable<T> items, Func<T, string> clave)
            where T : class
            => PrimeroPor(items, clave, item => item);
    }
}
