using System;
using System.Collections.Generic;

namespace DescargaXML.Core.Cfdi;

/// <summary>
/// Complemento Nómina de CFDI 4.0 (versión 1.2). Solo aplica cuando
/// <c>CfdiModel.TipoDeComprobante = "N"</c> y el CFDI lleva
/// <c>cfdi:Complemento/nomina12:Nomina</c>.
/// </summary>
/// <param name="TipoNomina">
/// Tipo de nómina del recibo: <c>"O"</c> Ordinaria o <c>"E"</c> Extraordinaria.
/// </param>
/// <param name="FechaPago">Día efectivo del pago, en formato AAAA-MM-DD.</param>
/// <param name="FechaInicialPago">Inicio del periodo del pago.</param>
/// <param name="FechaFinalPago">Fin del periodo del pago.</param>
/// <param name="NumDiasPagados">Días cubiertos por el recibo.</param>
/// <param name="TotalPercepciones">Suma de las percepciones (gravado + exento).</param>
/// <param name="TotalDeducciones">Suma de las deducciones del recibo.</param>
/// <param name="TotalOtrosPagos">Suma de los pagos fuera de percepciones y deducciones (subsidio al empleo, etc.).</param>
/// <param name="RegistroPatronal">Registro patronal IMSS del emisor.</param>
/// <param name="Empleado">Datos del empleado nominal.</param>
/// <param name="TotalGravado">Percepciones sujetas a ISR.</param>
/// <param name="TotalExento">Percepciones exentas de ISR.</param>
/// <param name="TotalImpuestosRetenidos">ISR retenido del recibo (deducción tipo 002).</param>
/// <param name="TotalOtrasDeducciones">Suma de las deducciones distintas del ISR retenido.</param>
/// <param name="Percepciones">Líneas de percepción.</param>
/// <param name="Deducciones">Líneas de deducción.</param>
/// <param name="OtrosPagos">Líneas de otros pagos.</param>
public sealed record NominaCfdi(
    string? TipoNomina,
    DateTime? FechaPago,
    DateTime? FechaInicialPago,
    DateTime? FechaFinalPago,
    decimal? NumDiasPagados,
    decimal? TotalPercepciones,
    decimal? TotalDeducciones,
    decimal? TotalOtrosPagos,
    string? RegistroPatronal,
    EmpleadoNomina? Empleado,
    decimal? TotalGravado,
    decimal? TotalExento,
    decimal? TotalImpuestosRetenidos,
    decimal? TotalOtrasDeducciones,
    IReadOnlyList<PercepcionNomina>? Percepciones,
    IReadOnlyList<DeduccionNomina>? Deducciones,
    IReadOnlyList<OtroPagoNomina>? OtrosPagos);

/// <summary>
/// Datos del empleado dentro del receptor de la Nómina.
/// </summary>
/// <param name="NumEmpleado">ID interno del empleado en el patrón.</param>
/// <param name="Curp">CURP del empleado.</param>
/// <param name="NumSeguridadSocial">NSS IMSS, 11 dígitos.</param>
/// <param name="FechaInicioRelLaboral">Fecha de alta del empleado.</param>
/// <param name="TipoContrato">Clave del tipo de contrato (catálogo cTipoContratoNomina, p.ej. <c>01</c>).</param>
/// <param name="TipoJornada">Clave del tipo de jornada (cTipoJornadaNomina, p.ej. <c>01</c> completa).</param>
/// <param name="Departamento">Nombre o clave del departamento (no estandarizado por SAT).</param>
/// <param name="Puesto">Título del puesto.</param>
/// <param name="PeriodicidadPago">Clave de periodicidad (cPeriodicidadPago, p.ej. <c>04</c> quincenal).</param>
/// <param name="SalarioBaseCotApor">Salario diario base del empleado para aportaciones IMSS.</param>
/// <param name="SalarioDiarioIntegrado">SDI calculado por el patrón (incluye prestación, vacaciones, etc.).</param>
public sealed record EmpleadoNomina(
    string? NumEmpleado,
    string? Curp,
    string? NumSeguridadSocial,
    DateTime? FechaInicioRelLaboral,
    string? TipoContrato,
    string? TipoJornada,
    string? Departamento,
    string? Puesto,
    string? PeriodicidadPago,
    decimal? SalarioBaseCotApor,
    decimal? SalarioDiarioIntegrado,
    string? TipoRegimen = null);
