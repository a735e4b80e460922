/*
 * Holds one downloaded CFDI for a company, with an optional download batch, header data, payment,
 * payroll, fuel and customs amounts, and child rows for taxes, relations with their
 * related-document taxes, and concepts. AplicarDatosFiscales is the one member that fills most
 * fiscal fields from a parsed CfdiDatos. It copies scalars, rebuilds the Impuestos, Relaciones,
 * ConceptosPedimento and Conceptos lists from scratch, and sets all LecturaFiscal flags to true.
 * Uuid, the RFCs, TipoComprobante and Fecha are left as they were by that method. The fields
 * declared after the method track file path, state, retry count and cancellation checks, and the
 * method never writes them.
 */
using System;
using System.Collections.Generic;
using DescargaXML.Core.Cfdi;

namespace DescargaXML.Core.Dominio;

public class CfdiDescargado
{
    public int Id { get; set; }
    public int EmpresaId { get; set; }
    public Empresa? Empresa { get; set; }
    /// <summary>
    /// Nullable, so a record can exist with no download batch attached.
    /// </summary>
    public int? LoteDescargaId { get; set; }
    public LoteDescarga? LoteDescarga { get; set; }
    public string Uuid { get; set; } = string.Empty;
    public string RfcEmisor { get; set; } = string.Empty;
    public string RfcReceptor { get; set; } = string.Empty;
    public string TipoComprobante { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    /// <summary>
    /// AplicarDatosFiscales reassigns Total only when the data carries fuel details; otherwise
    /// Total keeps the value it already had.
    /// </summary>
    public decimal Total { get; set; }
    public decimal Subtotal { get; set; }
    public decimal? ImpuestosTrasladados { get; set; }
    public decimal? ImpuestosRetenidos { get; set; }
    public string? FormaPago { get; set; }
    public string? MetodoPago { get; set; }
    public string? Moneda { get; set; }
    public string? NombreEmisor { get; set; }
    public string? NombreReceptor { get; set; }
    public decimal? TipoCambio { get; set; }
    public decimal? NominaPercepciones { get; set; }
    public decimal? NominaOtrosPagos { get; set; }
    public decimal? NominaDeducciones { get; set; }
    public decimal? PagoMontoMxn { get; set; }
    public decimal? PagoIvaTrasladadoMxn { get; set; }
    public string? Serie { get; set; }
    public string? Folio { get; set; }
    /// <summary>
    /// Filled with the payroll payment date when there is one, and otherwise with the payment
    /// complement date.
    /// </summary>
    public DateTime? FechaPago { get; set; }
    public string? PagoMoneda { get; set; }
    public decimal? PagoTipoCambio { get; set; }
    public decimal? PagoSubtotal { get; set; }
    public decimal? PagoTrasladados { get; set; }
    public decimal? PagoRetenidos { get; set; }
    public decimal? PagoMonto { get; set; }
    public decimal? PagoSubtotalMxn { get; set; }
    public decimal? PagoTrasladadosMxn { get; set; }
    public decimal? PagoRetenidosMxn { get; set; }
    /// <summary>
    /// Every AplicarDatosFiscales call sets all of these LecturaFiscal flags (V2 to V18) to true at
    /// once, so after one call none of them stays false.
    /// </summary>
    public bool LecturaFiscalV2 { get; set; }
    public bool LecturaFiscalV3 { get; set; }
    public bool LecturaFiscalV4 { get; set; }
    public bool LecturaFiscalV5 { get; set; }
    public bool LecturaFiscalV6 { get; set; }
    public bool LecturaFiscalV7 { get; set; }
    public bool LecturaFiscalV8 { get; set; }
    public string? UsoCfdi { get; set; }
    public bool LecturaFiscalV9 { get; set; }
    public bool EsAnticipo { get; set; }
    public bool LecturaFiscalV10 { get; set; }
    public string? RegimenFiscalEmisor { get; set; }
    public bool LecturaFiscalV11 { get; set; }
    /// <summary>
    /// EsCombustible is true exactly when CfdiDatos.Combustible is non-null, and the Combustible
    /// amounts below are null otherwise.
    /// </summary>
    public bool EsCombustible { get; set; }
    public decimal? CombustibleSubtotal { get; set; }
    public decimal? CombustibleIva { get; set; }
    public decimal? CombustibleTotal { get; set; }
    public int? CombustibleConsumos { get; set; }
    /// <summary>
    /// False, never null, when there is no fuel data; true only when fuel data exists and its
    /// Cuadra is false.
    /// </summary>
    public bool CombustibleNoCuadra { get; set; }
    /// <summary>
    /// Set to the UTC time of the first call that sees fuel data and kept on later calls; it is not
    /// cleared when later data has no fuel.
    /// </summary>
    public DateTime? CombustibleLeidoUtc { get; set; }
    public bool LecturaFiscalV12 { get; set; }
    public bool EsPedimento { get; set; }
    /// <summary>
    /// Starts as an empty list, so the Clear and Add calls in AplicarDatosFiscales never meet null.
    /// </summary>
    public List<ConceptoPedimento> ConceptosPedimento { get; set; } = [];
    public bool LecturaFiscalV13 { get; set; }
    public string? RegimenFiscalReceptor { get; set; }
    public int? ConceptosConCuentaPredial { get; set; }
    public bool LecturaFiscalV14 { get; set; }
    public bool LecturaFiscalV15 { get; set; }
    public List<CfdiConcepto> Conceptos { get; set; } = [];
    public string? RegistroPatronal { get; set; }
    public bool LecturaFiscalV16 { get; set; }
    public string? NoCertificado { get; set; }
    public DateTime? CertificadoVenceUtc { get; set; }
    public bool LecturaFiscalV17 { get; set; }
    public bool LecturaFiscalV18 { get; set; }
    public List<CfdiImpuesto> Impuestos { get; set; } = [];
    public List<CfdiRelacion> Relaciones { get; set; } = [];

    /// <summary>Copia al registro los datos fiscales leídos del XML y marca las versiones de lectura.</summary>
    public void AplicarDatosFiscales(CfdiDatos datos)
    {
        Subtotal = datos.Subtotal;
        ImpuestosTrasladados = datos.ImpuestosTrasladados;
        ImpuestosRetenidos = datos.ImpuestosRetenidos;
        FormaPago = datos.FormaPago;
        MetodoPago = datos.MetodoPago;
        Moneda = datos.Moneda;
        NombreEmisor = datos.NombreEmisor;
        NombreReceptor = datos.NombreReceptor;
        TipoCambio = datos.TipoCambio;
        NominaPercepciones = datos.NominaPercepciones;
        NominaOtrosPagos = datos.NominaOtrosPagos;
        NominaDeducciones = datos.NominaDeducciones;
        PagoMontoMxn = datos.PagoMontoMxn;
        PagoIvaTrasladadoMxn = datos.PagoIvaTrasladadoMxn;
        Serie = datos.Serie;
        Folio = datos.Folio;
        // Each Pago field becomes null when datos.Pago is null, so applying data without a payment
        // complement wipes earlier payment values instead of keeping them.
        PagoMoneda = datos.Pago?.Moneda;
        PagoTipoCambio = datos.Pago?.TipoCambio;
        // Example: a payroll CFDI with NominaFechaPago set keeps that date even if a Pago with its
        // own FechaPago is also present.
        FechaPago = datos.NominaFechaPago ?? datos.Pago?.FechaPago;
        PagoSubtotal = datos.Pago?.Subtotal;
        PagoTrasladados = datos.Pago?.Trasladados;
        PagoRetenidos = datos.Pago?.Retenidos;
        PagoMonto = datos.Pago?.Monto;
        PagoSubtotalMxn = datos.Pago?.SubtotalMxn;
        PagoTrasladadosMxn = datos.Pago?.TrasladadosMxn;
        PagoRetenidosMxn = datos.Pago?.RetenidosMxn;

        // Cleared before refilling, so applying the same data twice gives one set of rows, not
        // two; a null datos.Impuestos leaves the list empty.
        Impuestos.Clear();
        foreach (var impuesto in datos.Impuestos ?? Array.Empty<ImpuestoLeido>())
        {
            Impuestos.Add(new CfdiImpuesto
            {
                Origen = impuesto.Origen,
                Tipo = impuesto.Tipo,
                Impuesto = impuesto.Impuesto,
                TipoFactor = impuesto.TipoFactor,
                TasaOCuota = impuesto.TasaOCuota,
                BaseMxn = impuesto.BaseMxn,
                ImporteMxn = impuesto.ImporteMxn,
                Importe = impuesto.Importe,
                Base = impuesto.Base,
                Moneda = impuesto.Moneda,
            });
        }

        // Relations are rebuilt the same way: the list is cleared, and each RelacionLeida becomes
        // a new CfdiRelacion with its nested taxes.
        Relaciones.Clear();
        foreach (var relacion in datos.Relaciones ?? Array.Empty<RelacionLeida>())
        {
            var nueva = new CfdiRelacion
            {
                Origen = relacion.Origen,
                UuidRelacionado = relacion.UuidRelacionado,
                TipoRelacion = relacion.TipoRelacion,
                ImportePagado = relacion.ImportePagado,
                MonedaDocumento = relacion.MonedaDocumento,
                NumParcialidad = relacion.NumParcialidad,
                SaldoAnterior = relacion.SaldoAnterior,
                SaldoInsoluto = relacion.SaldoInsoluto,
                FechaPago = relacion.FechaPago,
                FormaPagoPago = relacion.FormaPagoPago,
                EquivalenciaDR = relacion.EquivalenciaDR,
                ObjetoImpDR = relacion.ObjetoImpDR,
                TipoCambioPago = relacion.TipoCambioPago,
            };
            // Nested taxes are copied into the new relation before it is added; a null ImpuestosDR
            // leaves that relation with an empty list.
            foreach (var impuestoDr in relacion.ImpuestosDR ?? Array.Empty<ImpuestoDRLeido>())
            {
                nueva.ImpuestosDR.Add(new CfdiImpuestoDR
                {
                    Tipo = impuestoDr.Tipo,
                    Impuesto = impuestoDr.Impuesto,
                    TipoFactor = impuestoDr.TipoFactor,
                    TasaOCuota = impuestoDr.TasaOCuota,
                    BaseDR = impuestoDr.BaseDR,
                    ImporteDR = impuestoDr.ImporteDR,
                    BaseMxn = impuestoDr.BaseMxn,
                    ImporteMxn = impuestoDr.ImporteMxn,
                });
            }
            Relaciones.Add(nueva);
        }

        LecturaFiscalV2 = true;
        LecturaFiscalV3 = true;
        LecturaFiscalV4 = true;
        LecturaFiscalV5 = true;
        LecturaFiscalV6 = true;
        UsoCfdi = datos.UsoCfdi;
        LecturaFiscalV7 = true;
        LecturaFiscalV8 = true;
        EsAnticipo = datos.EsAnticipo;
        LecturaFiscalV9 = true;
        LecturaFiscalV10 = true;
        RegimenFiscalEmisor = datos.RegimenFiscalEmisor;
        LecturaFiscalV11 = true;

        var combustible = datos.Combustible;
        // The fuel fields below are derived from this one object, so all of them reset together
        // when it is null.
        EsCombustible = combustible is not null;
        CombustibleSubtotal = combustible?.Subtotal;
        CombustibleIva = combustible?.Iva;
        CombustibleTotal = combustible?.Total;
        CombustibleConsumos = combustible?.NumeroConsumos;
        CombustibleNoCuadra = combustible is not null && !combustible.Cuadra;
        if (combustible is not null)
        {
            // Only the fuel case overwrites Total with the value read from the XML.
            Total = datos.Total;
            // The ??= keeps the first timestamp; only a null value is replaced with the current
            // UTC time.
            CombustibleLeidoUtc ??= DateTime.UtcNow;
        }
        LecturaFiscalV12 = true;

        // Customs rows are rebuilt from scratch, like the other child lists.
        ConceptosPedimento.Clear();
        foreach (var pedimento in datos.Pedimentos ?? Array.Empty<ConceptoPedimentoLeido>())
        {
            ConceptosPedimento.Add(new ConceptoPedimento
            {
                NumConcepto = pedimento.NumConcepto,
                Pedimento = pedimento.Pedimento,
                Clase = pedimento.Clase,
                Importe = pedimento.Importe,
            });
        }
        // Derived from the rebuilt list, so an empty or null Pedimentos gives false.
        EsPedimento = ConceptosPedimento.Count > 0;
        LecturaFiscalV13 = true;

        RegimenFiscalReceptor = datos.RegimenFiscalReceptor;
        ConceptosConCuentaPredial = datos.ConceptosConCuentaPredial;
        LecturaFiscalV14 = true;

        Conceptos.Clear();
        // renglon is pre-incremented, so with three concepts the rows are numbered 1, 2 and 3, in
        // the order datos.Conceptos yields them.
        var renglon = 0;
        foreach (var concepto in datos.Conceptos ?? Array.Empty<ConceptoCfdi>())
        {
            Conceptos.Add(CfdiConcepto.Desde(++renglon, concepto));
        }
        LecturaFiscalV15 = true;
        // Set together with V15, right after the concept list is rebuilt.
        LecturaFiscalV18 = true;

        RegistroPatronal = datos.RegistroPatronal;
        LecturaFiscalV16 = true;
        NoCertificado = datos.NoCertificado;
        CertificadoVenceUtc = datos.CertificadoVenceUtc;
        LecturaFiscalV17 = true;
    }

    /// <summary>
    /// AplicarDatosFiscales never writes these processing fields; they keep their values across
    /// fiscal reloads.
    /// </summary>
    public string? RutaArchivo { get; set; }
    public EstadoCfdi Estado { get; set; }
    public int Intentos { get; set; }
    public string? UltimoError { get; set; }
    public DateTime CreadoUtc { get; set; }
    public DateTime? CargadoDalrirenUtc { get; set; }
    public bool EsCancelado { get; set; }
    public DateTime? FechaDeteccionCancelacionUtc { get; set; }
    public DateTime? FechaCancelacionSat { get; set; }
    public string? EstatusAdd { get; set; }
    public DateTime? EstatusAddRevisadoUtc { get; set; }
    public DateTime? EstatusSatRevisadoUtc { get; set; }
    public DateTime? EstatusSatIntentoUtc { get; set; }
}

/// <summary>
/// One tax row copied from an ImpuestoLeido; CfdiDescargadoId and Cfdi link it to its owning CFDI.
/// Importe and ImporteMxn are required decimals, while Base, BaseMxn and TasaOCuota may be null.
/// </summary>
public class CfdiImpuesto
{
    public int Id { get; set; }
    public int CfdiDescargadoId { get; set; }
    public CfdiDescargado? Cfdi { get; set; }
    public OrigenImpuesto Origen { get; set; }
    public TipoImpuesto Tipo { get; set; }
    public string Impuesto { get; set; } = string.Empty;
    public string? TipoFactor { get; set; }
    public decimal? TasaOCuota { get; set; }
    public decimal? BaseMxn { get; set; }
    public decimal ImporteMxn { get; set; }
    public decimal Importe { get; set; }
    public decimal? Base { get; set; }
    public string? Moneda { get; set; }
}

/// <summary>
/// One related-UUID row copied from a RelacionLeida; its payment fields stay null when the source
/// has no values for them, and ImpuestosDR holds its own taxes.
/// </summary>
public class CfdiRelacion
{
    public int Id { get; set; }
    public int CfdiDescargadoId { get; set; }
    public CfdiDescargado? Cfdi { get; set; }
    public OrigenRelacion Origen { get; set; }
    public string UuidRelacionado { get; set; } = string.Empty;
    public string? TipoRelacion { get; set; }
    public decimal? ImportePagado { get; set; }
    public string? MonedaDocumento { get; set; }
    public int? NumParcialidad { get; set; }
    public decimal? SaldoAnterior { get; set; }
    public decimal? SaldoInsoluto { get; set; }
    public DateTime? FechaPago { get; set; }
    public string? FormaPagoPago { get; set; }
    public decimal? EquivalenciaDR { get; set; }
    public string? ObjetoImpDR { get; set; }
    public decimal? TipoCambioPago { get; set; }
    /// <summary>
    /// Starts empty, so AplicarDatosFiscales can add to it right after creating the relation.
    /// </summary>
    public List<CfdiImpuestoDR> ImpuestosDR { get; set; } = [];
}

/// <summary>
/// Tax of a related document, owned by a CfdiRelacion through CfdiRelacionId; ImporteDR is
/// required, while BaseDR and the MXN amounts may be null.
/// </summary>
public class CfdiImpuestoDR
{
    public int Id { get; set; }
    public int CfdiRelacionId { get; set; }
    public CfdiRelacion? Relacion { get; set; }
    public TipoImpuesto Tipo { get; set; }
    public string Impuesto { get; set; } = string.Empty;
    public string? TipoFactor { get; set; }
    public decimal? TasaOCuota { get; set; }
    public decimal? BaseDR { get; set; }
    public decimal ImporteDR { get; set; }
    public decimal? BaseMxn { get; set; }
    public decimal? ImporteMxn { get; set; }
}
