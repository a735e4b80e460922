namespace DescargaXML.Core.Servicios;

    // Los datos de una empresa como viajan hasta el servicio.
    public sealed record DatosEmpresa(int? Id, string Rfc, string RazonSocial, string? GuidEmpresaDalriren,
        string? TipoDocumentoDalriren, bool Activa,
        byte[]? Cer, byte[]? Key, string? PasswordLlave,
        bool ZonaFronteraNorte = false);
    /// <summary>
    /// Unlike DatosEmpresa, the Id here is never null.
    /// </summary>
    public sealed record ResultadoGuardarEmpresa(int Id, bool VinculadaAlAdd);
