using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.PortalSat;

/// <summary>
/// Insumos para consultar las declaraciones de una familia en el SAT:
/// los periodos a revisar y los ya-existentes (clave declaración/año/periodo)
/// que NO hay que volver a capturar.
/// </summary>
/// <param name="Familia">
/// Impuesto a consultar (ISR, IVA o DIOT).
/// </param>
/// <param name="Ejercicio">
/// Ejercicio fiscal a consultar.
/// </param>
/// <param name="Periodos">
/// Periodos a revisar en el SAT.
/// </param>
/// <param name="YaGuardadas">
/// Claves «clave-año-periodo» de las declaraciones que YA están en la base;
/// se saltan (salvo que haya que actualizar su PDF de pago).
/// </param>
/// <param name="YaConPagoGuardado">
/// Subconjunto de <paramref name="YaGuardadas"/> cuya base ya tiene el PDF de
/// pago: si ya lo tienen no se pide el archivo otra vez.
/// </param>
/// <param name="EsPersonaMoral">
/// <c>false</c> si el RFC es de persona física (13 caracteres).
/// </param>
/// <param name="Ejercicios">Ejercicios fiscales a consultar.</param>
public sealed record ConsultaDeclaraciones(
    FamiliaDeclaracion Familia,
    int Ejercicio,
    IReadOnlyList<int> Periodos,
    IReadOnlySet<string> YaGuardadas,
    IReadOnlySet<string> YaConPagoGuardado,
    bool EsPersonaMoral = true,
    IReadOnlyList<int>? Ejercicios = null);

/// <summary>
/// Resultado de una consulta completa de declaraciones: el conjunto de
/// declaraciones leídas más el éxito/fracaso de todo el flujo
/// (login IDC + lectura del portal).
/// </summary>
/// <param name="Declaraciones">Declaraciones validadas y con datos.</param>
/// <param name="PeriodosConsultados">Periodos que efectivamente se revisaron en el portal.</param>
/// <param name="PasoFallido">
/// No nulo cuando la consulta falló; indica el paso (1 = captcha,
/// 2 = login, 3+ = lectura del portal, -1 = excepción).
/// </param>
/// <param name="Mensaje">Motivo del fallo. No nulo cuando <see cref="PasoFallido"/> no lo es.</param>
/// <param name="CierreSesion">
/// Código del SAT al leer los acuses (111 = vigente, 208/209 = caducada).
/// Nulo cuando no llegó a leerse el portal.
/// </param>
public sealed record ResultadoDeclaraciones(
    IReadOnlyList<DeclaracionLeida> Declaraciones,
    IReadOnlyList<int> PeriodosConsultados,
    int? PasoFallido,
    string? Mensaje,
    string? CierreSesion = null)
{
    /// <summary>
    /// <c>true</c> cuando el flujo terminó sin bandera de error.
    /// </summary>
    public bool Exito => PasoFallido is null;

    /// <summary>
    /// Declaraciones and PeriodosConsultados are empty arrays rather than null, so callers can
    /// enumerate them without checking Exito first. Here Exito depends only on PasoFallido, so any
    /// step value, including -1, marks the flow as failed, even when cierre holds a live-session
    /// code such as 111. ResultadoOpinionImss differs: there, success is decided by whether the PDF
    /// is present.
    /// </summary>
    public static ResultadoDeclaraciones Fallo(
        int paso, string mensaje, string? cierre = null)
        => new(Array.Empty<DeclaracionLeida>(), Array.Empty<int>(),
               paso, mensaje, cierre);
}
