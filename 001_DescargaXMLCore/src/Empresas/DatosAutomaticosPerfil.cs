using DescargaXML.Core.Pendientes;
using DescargaXML.Core.Seguridad;

namespace DescargaXML.Core.Empresas;

/// <summary>
/// La parte del perfil fiscal que el sistema puede afirmar sin preguntarle nada al usuario:
/// los datos de la e.firma guardada, los CSD de la empresa y los registros patronales que
/// aparecen en los recibos de nómina.
/// </summary>
public sealed record DatosAutomaticosPerfil(
    DatosEfirmaLeidos? Efirma,
    IReadOnlyList<CsdEmpresa> Csd,
    IReadOnlyList<RegistroPatronalEmpresa> RegistrosPatronales);
