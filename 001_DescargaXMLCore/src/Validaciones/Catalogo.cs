namespace DescargaXML.Core.Validaciones;

public sealed record HallazgoValidacion(
    string Clave,
    int CfdiId,
    string Uuid,
    LadoCfdi Lado,
    string Tipo, string Serie, string Folio,
    DateTime FechaFlujo,
    string RfcContraparte, string NombreContraparte,
    decimal? TotalMxn,
    string Detalle,
    IReadOnlyList<DocumentoRelacionadoValidacion>? Relacionados = null)
{
    /// <summary>
    /// Never null: an absent list reads as empty.
    /// </summary>
    public IReadOnlyList<DocumentoRelacionadoValidacion> RelacionadosOVacio
        => Relacionados ?? Array.Empty<DocumentoRelacionadoValidacion>();
}

/// <summary>
/// Una validación sobre los CFDI de la empresa.
/// </summary>
public abstract class ValidacionCfdi : IValidacionCfdi
{
    public abstract string Clave { get; }
    public abstract string Nombre { get; }
    public abstract string Descripcion { get; }
    public abstract LadoValidacion Lado { get; }
    public abstract AvisoValidacion Aviso { get; }
    public abstract IEnumerable<HallazgoValidacion> Evaluar(ContextoValidacion ctx);

    /// <summary>
    /// Indica si la validación requiere constancia para presentarse; por omisión, no.
    /// </summary>
    public virtual bool RequiereConstancia => false;

    /// <summary>
    /// Any Lado other than Emitidas or Recibidas applies to both sides.
    /// </summary>
    public bool Aplica(LadoCfdi lado) => Lado switch
    {
        LadoValidacion.Emitidas => lado == LadoCfdi.Emitida,
        LadoValidacion.Recibidas => lado == LadoCfdi.Recibida,
        _ => true,
    };

    /// <summary>Los CFDI no cancelados del ejercicio que corresponden al lado de la validación.</summary>
    protected IEnumerable<CfdiValidable> Vigentes(ContextoValidacion ctx)
        => ctx.DelEjercicio.Where(c => !c.EsCancelado && Aplica(c.Lado));

    /// <summary>
    /// This overload leaves Relacionados null, so readers should use RelacionadosOVacio.
    /// </summary>
    protected HallazgoValidacion Hallazgo(CfdiValidable c, string detalle)
        => new(Clave, c.Id, c.Uuid, c.Lado, c.Tipo, c.Serie, c.Folio, c.FechaFlujo,
               c.RfcContraparte, c.NombreContraparte, c.TotalMxn, detalle);

    protected HallazgoValidacion Hallazgo(
        CfdiValidable c,
        string detalle,
        IEnumerable<DocumentoRelacionadoValidacion> relacionados)
    {
        // Entries with a Pago are always kept, even when their UUID repeats. The rest keep only
        // the first of each UUID, ignoring case. Add runs only for those without Pago, so paid
        // entries never mark a UUID as seen.
        var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var salida = relacionados
            .Where(r => r.Pago is not null || vistos.Add(r.Uuid))
            .ToList();

        return new(Clave, c.Id, c.Uuid, c.Lado, c.Tipo, c.Serie, c.Folio, c.FechaFlujo,
                   c.RfcContraparte, c.NombreContraparte, c.TotalMxn, detalle, salida);
    }

    /// <summary>
    /// A fixed culture keeps amounts and dates the same whatever the server culture is.
    /// </summary>
    protected static readonly System.Globalization.CultureInfo EsMx = System.Globalization.CultureInfo.GetCultureInfo("es-MX");

    /// <summary>Compara un valor, sin espacios en los extremos ni distinguir mayúsculas, con el esperado.</summary>
    protected static bool Es(string? valor, string esperado)
        => string.Equals(valor?.Trim(), esperado, StringComparison.OrdinalIgnoreCase);

    /// <summary>Reduce un UUID a «XXXXXXXX…»; los textos largos estorban en el detalle.</summary>
    protected static string Corto(string uuid)
        => uuid.Length > 8 ? uuid[..8].ToUpperInvariant() + "…" : uuid.ToUpperInvariant();

    /// <summary>
    /// For example, 1234.5 gives "1,234.50".
    /// </summary>
    protected static string Dinero(decimal v) => v.ToString("N2", EsMx);
    protected static string Dia(DateTime f) => f.ToString("dd/MM/yyyy", EsMx);

    protected static string Moneda(string? m) => DocumentosRelacionados.Moneda(m);
}
