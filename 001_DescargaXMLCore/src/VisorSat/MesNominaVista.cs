using System;

namespace DescargaXML.Core.VisorSat;

/// <summary>
/// Un mes de nómina con su diferencia contra la cuota y su vencimiento.
/// </summary>
/// <param name="Mes">Mes de la nómina leído.</param>
/// <param name="Diferencia">Diferencia del mes contra la cuota.</param>
/// <param name="Vencimiento">Vencimiento del mes.</param>
/// <param name="Vencida">El mes ya venció.</param>
public sealed record MesNominaVista(MesNominaLeido Mes, decimal Diferencia, DateOnly Vencimiento, bool Vencida);
