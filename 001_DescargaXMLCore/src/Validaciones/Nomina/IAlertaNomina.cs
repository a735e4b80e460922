namespace DescargaXML.Core.Validaciones.Nomina;

/// <summary>Una alerta del catálogo de nómina.</summary>
public interface IAlertaNomina
{
    string Clave { get; }
    string Nombre { get; }
    string Descripcion { get; }
    AlcanceAlertaNomina Alcance { get; }
    ResultadoAlertaNomina Evaluar(ContextoNomina ctx);
}
