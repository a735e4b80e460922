using DescargaXML.Core.Cfdi;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Impuestos.Iva;

/// <summary>
/// Guarda lo que el usuario decide sobre el IVA: las decisiones por CFDI, la proporcionalidad por
/// pago, el método del ejercicio y la respuesta a las notas de compensación. Un mes cerrado no se
/// toca.
/// </summary>
public sealed class ServicioDecisionesIva
{
    private readonly AppDbContext _db;
    private readonly ServicioDeterminacionIva _determinacion;
    private readonly ServicioFactorAnualIva _factor;
    private readonly TimeProvider _reloj;

    public ServicioDecisionesIva(AppDbContext db, ServicioDeterminacionIva determinacion,
        ServicioFactorAnualIva factor, TimeProvider reloj)
    {
        _db = db;
        _determinacion = determinacion;
        _factor = factor;
        _reloj = reloj;
    }

    /// <summary>
    /// Aplica el cambio a la decisión de cada CFDI de la empresa. Los campos nulos del cambio no se
    /// tocan. Devuelve cuántas decisiones cambiaron de verdad.
    /// </summary>
    public async Task<int> AplicarAsync(int empresaId, int anio, int mes, IReadOnlyCollection<int> cfdiIds,
        CambioDecisionIva cambio, int? usuarioId, CancellationToken ct)
    {
        await ExigirAbiertoAsync(empresaId, anio, mes, ct);
        AplicadorDecisionesIva.ValidarPorcentaje(cambio.Destino, cambio.Porcentaje);

        var pedidos = cfdiIds.Distinct().ToList();
        // Ids de otra empresa se descartan sin avisar.
        var ids = await _db.Cfdis.AsNoTracking()
            .Where(c => c.EmpresaId == empresaId && pedidos.Contains(c.Id))
            .Select(c => c.Id)
            .ToListAsync(ct);
        var existentes = await _db.DecisionesIvaCfdi
            .Where(d => ids.Contains(d.CfdiId))
            .ToDictionaryAsync(d => d.CfdiId, ct);
        var ahora = _reloj.GetUtcNow().UtcDateTime;

        var cambios = 0;
        foreach (var id in ids)
        {
            var dec = existentes.GetValueOrDefault(id) ?? new DecisionIvaCfdi { CfdiId = id };
            var antes = (dec.Incluir, dec.Destino, dec.Porcentaje, dec.FueraDelFactor, dec.TratamientoNotaPpd, dec.Nota);

            if (cambio.Incluir is { } incluir)
                dec.Incluir = incluir;
            if (cambio.Destino is { } destino)
            {
                dec.Destino = destino;
                // Otro destino deja sin efecto el porcentaje anterior.
                dec.Porcentaje = destino == DestinoIva.Porcentaje ? cambio.Porcentaje : null;
            }
            else if (cambio.Porcentaje is { } porcentaje)
                dec.Porcentaje = porcentaje;
            if (cambio.FueraDelFactor is { } fuera)
                dec.FueraDelFactor = fuera;
            if (cambio.QuitarTratamiento)
                dec.TratamientoNotaPpd = null;
            else if (cambio.TratamientoNotaPpd is { } tratamiento)
                dec.TratamientoNotaPpd = tratamiento;
            if (cambio.Nota is not null)
                dec.Nota = cambio.Nota;

            if (antes == (dec.Incluir, dec.Destino, dec.Porcentaje, dec.FueraDelFactor, dec.TratamientoNotaPpd, dec.Nota))
                continue;

            dec.ModificadoPorId = usuarioId;
            dec.ModificadoUtc = ahora;
            if (dec.Id == 0)
                _db.DecisionesIvaCfdi.Add(dec);
            cambios++;
        }

        if (cambios > 0)
        {
            await _db.SaveChangesAsync(ct);
            _determinacion.InvalidarImportacion(empresaId);
        }
        return cambios;
    }

    /// <summary>
    /// Marca si la parcialidad de un pago se acredita en la proporción efectivamente pagada.
    /// <paramref name="cfdiRelacionId"/> es la relación de pago del REP con su factura.
    /// </summary>
    public async Task UsarProporcionalAsync(int empresaId, int anio, int mes, int cfdiRelacionId, bool usar,
        int? usuarioId, CancellationToken ct)
    {
        await ExigirAbiertoAsync(empresaId, anio, mes, ct);

        var relacion = await _db.CfdiRelaciones.AsNoTracking()
            .Where(r => r.Id == cfdiRelacionId && r.Origen == OrigenRelacion.Pago)
            .Join(_db.Cfdis.Where(c => c.EmpresaId == empresaId), r => r.CfdiDescargadoId, c => c.Id, (r, c) => r)
            .FirstOrDefaultAsync(ct)
            ?? throw new InvalidOperationException("El pago no es de esta empresa.");

        // La misma llave con la que el cálculo busca la decisión: pago, factura y parcialidad.
        var decision = await _db.DecisionesIvaPago.FirstOrDefaultAsync(d =>
            d.CfdiId == relacion.CfdiDescargadoId && d.UuidRelacionado == relacion.UuidRelacionado
            && d.NumParcialidad == relacion.NumParcialidad, ct);
        if (decision is null)
        {
            decision = new DecisionIvaPago
            {
                CfdiId = relacion.CfdiDescargadoId,
                UuidRelacionado = relacion.UuidRelacionado,
                NumParcialidad = relacion.NumParcialidad,
            };
            _db.DecisionesIvaPago.Add(decision);
        }
        decision.UsarProporcional = usar;
        decision.ModificadoPorId = usuarioId;
        decision.ModificadoUtc = _reloj.GetUtcNow().UtcDateTime;

        await _db.SaveChangesAsync(ct);
        _determinacion.InvalidarImportacion(empresaId);
    }

    /// <summary>
    /// Guarda el método del ejercicio. Con factor anual, el capturado gana; sin él se toma el
    /// propuesto con las cifras del ejercicio anterior, si se puede calcular.
    /// </summary>
    public async Task GuardarMetodoAsync(int empresaId, int ejercicio, MetodoIva metodo, decimal? factorCapturado,
        int? usuarioId, CancellationToken ct)
    {
        if (metodo == MetodoIva.FactorAnual && factorCapturado is < 0m or > 1m)
            throw new InvalidOperationException("El factor debe estar entre 0 y 1.");

        var config = await ConfiguracionEditableAsync(empresaId, ejercicio, ct);
        config.Metodo = metodo;
        if (metodo == MetodoIva.FactorAnual)
        {
            var propuesto = await _factor.ProponerAsync(empresaId, ejercicio, ct);
            config.FactorCalculado = propuesto.Factor;
            config.FactorAnual = factorCapturado ?? propuesto.Factor;
            config.OrigenFactor = factorCapturado is not null ? OrigenFactorIva.Capturado
                : propuesto.Factor is not null ? OrigenFactorIva.Calculado
                : null;
        }
        else
        {
            config.FactorAnual = null;
            config.OrigenFactor = null;
        }
        config.ModificadoPorId = usuarioId;
        config.ModificadoUtc = _reloj.GetUtcNow().UtcDateTime;

        await _db.SaveChangesAsync(ct);
        _determinacion.InvalidarImportacion(empresaId);
    }

    /// <summary>Guarda si las notas de crédito por compensación entran o no al cálculo del ejercicio.</summary>
    public async Task ResponderCompensacionAsync(int empresaId, int ejercicio, RespuestaNotasCompensacion respuesta,
        int? usuarioId, CancellationToken ct)
    {
        var config = await ConfiguracionEditableAsync(empresaId, ejercicio, ct);
        config.NotasCompensacion = respuesta;
        config.ModificadoPorId = usuarioId;
        config.ModificadoUtc = _reloj.GetUtcNow().UtcDateTime;

        await _db.SaveChangesAsync(ct);
        _determinacion.InvalidarImportacion(empresaId);
    }

    /// <summary>
    /// La configuración del ejercicio, rastreada. Si no existe se agrega una nueva que hereda la
    /// respuesta a las notas de compensación, como la que arma <see cref="ServicioDeterminacionIva.ConfiguracionAsync"/>.
    /// </summary>
    private async Task<ConfiguracionIva> ConfiguracionEditableAsync(int empresaId, int ejercicio, CancellationToken ct)
    {
        var config = await _db.ConfiguracionesIva
            .FirstOrDefaultAsync(c => c.EmpresaId == empresaId && c.Ejercicio == ejercicio, ct);
        if (config is not null)
            return config;

        config = await _determinacion.ConfiguracionAsync(empresaId, ejercicio, ct);
        _db.ConfiguracionesIva.Add(config);
        return config;
    }

    private async Task ExigirAbiertoAsync(int empresaId, int anio, int mes, CancellationToken ct)
    {
        if (await _determinacion.CierreVigenteAsync(empresaId, anio, mes, ct) is not null)
            throw new MesCerradoException(
                ServicioPedimentosIvaTextos.Mes(anio, mes) + " está cerrado; pide a un administrador que lo reabra.");
    }
}
