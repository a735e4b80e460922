using DescargaXML.Core.Validaciones;
using DescargaXML.Core.Validaciones.Nomina;
using Microsoft.AspNetCore.Http;

namespace DescargaXML.Web.Pages.Validaciones;

/// <summary>Tarjeta de la pestaña CFDI. Sin revisar del mes y del ejercicio son hallazgos pendientes.</summary>
public sealed record TarjetaValidacion(
    IValidacionCfdi Validacion,
    bool SinConstancia,
    int Periodo,
    int Ejercicio,
    int Revisados);

/// <summary>Estado de revisión de un pendiente de nómina.</summary>
public sealed record EstadoPendienteNomina(
    DescargaXML.Core.Dominio.EstadoPendiente Estado,
    string? RevisadoPor,
    DateTime? RevisadoUtc);
