namespace DescargaXML.Core.Mcp;

/// <summary>Empresa con la que la pantalla ya pinta su banner: RFC y si hay firma para operar.</summary>
public sealed record EmpresaMcp(int Id, string Nombre, string Rfc, bool EfirmaCompleta, bool ConAdd);

/// <summary>Empresas a las que aplica la sesión.</summary>
/// <param name="Mensaje">Aclaración para el usuario, si la hay: se muestra tal cual.</param>
public sealed record ListaEmpresasMcp(IReadOnlyList<EmpresaMcp> Empresas, string Mensaje);
