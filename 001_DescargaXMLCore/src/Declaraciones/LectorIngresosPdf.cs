using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Declaraciones;

/// <summary>Un renglón de ingresos de la declaración: tipo, concepto, importe y orden.</summary>
public sealed record RenglonIngreso(TipoIngresoDeclarado Tipo, string Concepto, decimal Importe, int Orden);

/// <summary>Resultado de la lectura: el estado + la evidencia cruda.</summary>
public sealed record ResultadoIngresos(
    EstadoIngresosDeclaracion Estado,
    IReadOnlyList<RenglonIngreso> Renglones,
    int? FacturasVigentes,
    int? FacturasCanceladas,
    string? Motivo);
