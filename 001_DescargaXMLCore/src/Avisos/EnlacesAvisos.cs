namespace DescargaXML.Core.Avisos;

/// <summary>Las ligas que llevan los correos de avisos, armadas sobre la URL pública del panel.</summary>
public static class EnlacesAvisos
{
    private static string Base(string url) => url.TrimEnd('/');

    public static string MisPendientes(string url) => Base(url) + "/Despacho?Vista=Lista&Alcance=mios";

    public static string MisAvisos(string url) => Base(url) + "/Cuenta/Avisos";

    public static string Asignar(string url) => Base(url) + "/Asignacion";

    /// <summary>El pendiente del renglón, abierto en la lista del Despacho.</summary>
    public static string Atender(string url, RenglonAviso x)
        => $"{Base(url)}/Despacho?Vista=Lista&Alcance=todos&EmpresaIds={x.EmpresaId}&Atender={x.PendienteId}";

    /// <summary>El pendiente de un mes, con ese periodo en el filtro para que la lista lo muestre.</summary>
    public static string Atender(string url, int pendienteId, int empresaId, int ejercicio, int mes)
        => $"{Base(url)}/Despacho?Vista=Lista&Alcance=todos&EmpresaIds={empresaId}&Atender={pendienteId}&Periodo={ejercicio:D4}-{mes:D2}";

    /// <summary>La lista del Despacho filtrada como la sección del correo.</summary>
    public static string Despacho(string url, string seccion) => Base(url) + "/Despacho?Vista=Lista&" + seccion switch
    {
        "vencidos" => "Alcance=mios&Vence=vencidos",
        "hoy" => "Alcance=mios&Vence=hoy",
        "proximos" => "Alcance=mios&Vence=semana",
        "equipo" => "Alcance=todos",
        "sin" => "Alcance=todos&Responsable=sin",
        _ => "Alcance=mios",
    };
}
