/*
 * Stores a user's recovery code only as a hash, with a nullable UsadoUtc time.
 */
using System;

namespace DescargaXML.Core.Dominio;

public class CodigoRecuperacion
{
    public int Id { get; set; }
    public int UsuarioId { get; set; }
    public Usuario? Usuario { get; set; }
    public string Hash { get; set; } = string.Empty;
    public DateTime? UsadoUtc { get; set; }
}
