using System;
using System.Collections.Generic;

namespace DescargaXML.Core.Almacen;

// Lo que la pagina necesita pintar, ya leido de la base para no repetir el conteo.
public sealed record ResumenAlmacenDatos(
    IReadOnlyList<FilaTipoAlmacen> PorTipo,
    int XmlEnDisco,
    int XmlPorMigrar,
    string? UltimoMotivoFalla,
    DateTime? UltimaCorridaUtc,
    DateTime? MigracionTerminadaUtc,
    int Faltantes,
    DateTime? UltimaRevisionUtc,
    int? MesesConservarPdf,
    int XmlFallidos,
    IReadOnlyList<EmpresaXmlPorRecuperar> XmlPorRecuperar,
    // Los campos de abajo van al final con un valor por omision.
    int ColumnasPorRetirar = 0,
    int RenglonesPorPasar = 0,
    IReadOnlyList<MotivoFallaVaciado>? FallasRetiro = null,
    int XmlConservadosTotal = 0,
    IReadOnlyList<EmpresaXmlConservado>? XmlViejosConservados = null,
    DateTime? VaciadoTerminadoUtc = null,
    DateTime? RetiroColumnasTerminadoUtc = null,
    int NoDisponibles = 0,
    IReadOnlyList<FaltantePdfEmpresa>? FaltantesPorEmpresa = null);
