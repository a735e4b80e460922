/*
 * Join row pairing an Empresa with a Usuario; Empresa.Apoyos lists these rows.
 */
namespace DescargaXML.Core.Dominio;

public class EmpresaApoyo
{
    public int EmpresaId { get; set; }
    public Empresa Empresa { get; set; } = null!;
    public int UsuarioId { get; set; }
    public Usuario Usuario { get; set; } = null!;
}
