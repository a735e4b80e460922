namespace DescargaXML.Core.Validaciones;

/// <summary>Una validación del catálogo sobre los CFDI de la empresa.</summary>
public interface IValidacionCfdi
{
    string Clave { get; }
    string Nombre { get; }
    string Descripcion { get; }
    AvisoValidacion Aviso { get; }
    bool RequiereConstancia { get; }
    bool Aplica(LadoCfdi lado);
    IEnumerable<HallazgoValidacion> Evaluar(ContextoValidacion ctx);
}
