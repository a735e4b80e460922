/*
 * Pairs a CifraIva with its company id, year, month and LadoIva.
 */
using DescargaXML.Core.Impuestos.Iva;

namespace DescargaXML.Core.Reportes;

public sealed record CeldaIva(int EmpresaId, int Anio, int Mes, Impuestos.Iva.LadoIva Lado, CifraIva Cifra);
