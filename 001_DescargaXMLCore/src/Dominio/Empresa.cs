using DescargaXML.Core.Contabilizacion;
using System.ComponentModel.DataAnnotations.Schema;

namespace DescargaXML.Core.Dominio;

public class Empresa
{
    public int Id { get; set; }
    public string Rfc { get; set; } = string.Empty;
    public string RazonSocial { get; set; } = string.Empty;

    public byte[]? CertificadoCer { get; set; }

    public byte[]? LlavePrivadaKey { get; set; }

    public string? PasswordLlaveCifrada { get; set; }

    public string GuidEmpresaDalriren { get; set; } = string.Empty;

    public string TipoDocumentoDalriren { get; set; } = string.Empty;

    /// <summary>
    /// [NotMapped] keeps this out of the table. It is true whenever GuidEmpresaDalriren has any
    /// non-whitespace text.
    /// </summary>
    [NotMapped]
    public bool TieneAdd => !string.IsNullOrWhiteSpace(GuidEmpresaDalriren);

    public bool ZonaFronteraNorte { get; set; }

    /// <summary>
    /// New companies are active unless set otherwise.
    /// </summary>
    public bool Activa { get; set; } = true;

    public DateTime CreadoUtc { get; set; }

    public string? BasesContables { get; set; }

    /// <summary>Responsable de la empresa (o vacío para que la atienda la Administración).</summary>
    public int? ResponsableId { get; set; }
    public Usuario? Responsable { get; set; }

    /// <summary>
    /// Extra users come in through EmpresaApoyo join rows. BasesLigadas holds the linked accounting
    /// bases.
    /// </summary>
    public List<EmpresaApoyo> Apoyos { get; set; } = new();

    public PoliticaContabilizacion PoliticaContabilizacion { get; set; }

    public List<EmpresaBaseContable> BasesLigadas { get; set; } = new();
}
