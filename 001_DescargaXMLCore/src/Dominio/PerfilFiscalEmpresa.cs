namespace DescargaXML.Core.Dominio;

/// <summary>Datos de perfil fiscal y administrativo que se capturan a mano para una empresa.</summary>
public class PerfilFiscalEmpresa
{
    public int Id { get; set; }
    public int EmpresaId { get; set; }
    public Empresa? Empresa { get; set; }

    public string? NombreRepresentante { get; set; }
    public DateTime? FechaConstitucion { get; set; }
    public string? NumeroEscritura { get; set; }
    public string? Notaria { get; set; }
    public string? RegistroEstatal { get; set; }
    public string? ClaveInfonavit { get; set; }
    public string? CorreoContacto { get; set; }
    public string? TelefonoContacto { get; set; }
    public string? Notas { get; set; }
    public DateTime? ActualizadoUtc { get; set; }
}
