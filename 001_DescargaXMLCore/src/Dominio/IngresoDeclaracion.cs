namespace DescargaXML.Core.Dominio;

/// <summary>Una línea de ingresos de un ejercicio de la constancia, con su monto.</summary>
public class IngresoDeclaracion
{
    public int Id { get; set; }

    public int DeclaracionSatId { get; set; }
    public DeclaracionSat DeclaracionSat { get; set; } = null!;

    public TipoIngresoDeclarado Tipo { get; set; }

    /// <summary><see cref="TipoIngresoDeclarado.Otros"/> lleva la descripción que dé el SAT; las demás van en blanco.</summary>
    public string Concepto { get; set; } = "";

    public decimal Importe { get; set; }

    /// <summary>Posición dentro de la constancia — sólo ordena.</summary>
    public int Orden { get; set; }

    // Nulas cuando el SAT muestra guion.
    public int? FacturasVigentes { get; set; }
    /// <summary>
    /// A null in either count means the SAT showed a dash, which is not zero. Keep the two apart
    /// when summing.
    /// </summary>
    public int? FacturasCanceladas { get; set; }
}
