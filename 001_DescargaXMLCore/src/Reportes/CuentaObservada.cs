/*
 * Immutable record describing one account: its code, name, type, grouping and financial category.
 */
namespace DescargaXML.Core.Reportes;
public sealed record CuentaObservada(
    string Codigo,
    string Nombre,
    string Tipo,
    string Agrupador,
    RubroFinanciero Rubro);
