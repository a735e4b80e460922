/*
 * A named team with one supervising Usuario and a list of member users.
 */
namespace DescargaXML.Core.Dominio;

public class Equipo
{
    public int Id { get; set; }

    public string Nombre { get; set; } = "";

    public int SupervisorId { get; set; }
    public Usuario Supervisor { get; set; } = null!;

    public List<Usuario> Miembros { get; set; } = new();
}
