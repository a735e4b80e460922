/*
 * Maps each IEPS review state to a severity rank, an error flag, a display label and a pair of CSS
 * classes for its badge. Severity drives EsError, so only the four mismatch states count as
 * errors. SinDetalle is not an error, yet it gets the alert class rather than the ok one.
 */
namespace DescargaXML.Core.Reportes.Ieps;

public static class NombresRevisionIeps
{
    public static int Gravedad(EstadoRevisionIeps e) => e switch
    {
        EstadoRevisionIeps.IepsSobreIva => 4,
        EstadoRevisionIeps.IvaSinIeps => 3,
        EstadoRevisionIeps.IepsNoCuadra => 2,
        EstadoRevisionIeps.IvaNoCuadra => 1,
        _ => 0
    };

    public static bool EsError(EstadoRevisionIeps e) => Gravedad(e) > 0;

    public static string Estado(EstadoRevisionIeps e) => e switch
    {
        EstadoRevisionIeps.Correcto => "Correcto",
        EstadoRevisionIeps.IepsSobreIva => "IEPS calculado sobre el IVA",
        EstadoRevisionIeps.IvaSinIeps => "IVA sin IEPS en la base",
        EstadoRevisionIeps.IepsNoCuadra => "IEPS no cuadra",
        EstadoRevisionIeps.IvaNoCuadra => "IVA no cuadra",
        EstadoRevisionIeps.SinDetalle => "Sin detalle",
        _ => e.ToString()
    };

    public static string ClaseEstado(EstadoRevisionIeps e) => e switch
    {
        EstadoRevisionIeps.Correcto => "dx-estado dx-estado-ok",
        EstadoRevisionIeps.SinDetalle => "dx-estado dx-estado-alerta",
        _ => "dx-estado dx-estado-error"
    };
}
