using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Servicios
{
    /// <summary>Un renglón del "Reporte Historial" (una operación completa).</summary>
    public sealed record RenglonHistorial(
        bool    Exito,
        string  Mensaje,
        int     Conteo,
        DateTime PrimeroUtc,
        DateTime UltimoUtc);

    /// <summary>Resumen por tipo de CFDI (Ingreso/Egreso/Nómina/Pagos/Otros) dentro del alcance.</summary>
    public sealed record ResumenTipoCfdi(
        TipoEvento Tipo,
        string     Nombre,
        int        Correctos,
        int        Fallidos);

    /// <summary>Un CFDI fallido distinto (UUID único por tipo); la fecha es la de su último reintento.</summary>
    public sealed record CfdiFallido(
        string      Uuid,
        TipoEvento  Tipo,
        string      Nombre,
        DateTime    CuandoUtc,
        string      Mensaje);

    /// <summary>Resultado completo del ConstructorReporteHistorial.</summary>
    public sealed record ResultadoHistorial(
        IReadOnlyList<RenglonHistorial> Lote,
        IReadOnlyList<ResumenTipoCfdi>  PorCfdi,
        IReadOnlyList<CfdiFallido>      Fallidos,
        int                             FallidosOcultos,
        string?                         Aviso);

    /// <summary>
    /// Resultado de la consulta en vivo contra el SAT del estado de un UUID puntual.
    /// </summary>
    public sealed record ResultadoConsultaSat(
        EstadoSat Estado,
        string CodigoEstatus,
        string EstatusCancelacion);

    /// <summary>
    /// Lo que hay en la base de metadata del ADD ({guid_empresa}_metadata) para el UUID pedido:
    /// <see cref="GuidDocument"/> es el GUID del documento y
    /// <see cref="MetadataEstatusApp"/> es el JSON de su metadata.
    /// </summary>
    public sealed record DocumentoAdd(string GuidDocument, string MetadataEstatusApp);
}
