namespace DescargaXML.Web.Pages;

/// <summary>Dónde cae una empresa cuando entra al Dashboard.</summary>
public enum EstadoInicio
{
    /// <summary>Base vacía.</summary>
    SinEmpresas,

    /// <summary>Sin empresa asignada y sin poder crearlas (Usuario): el sistema se degrada a
    /// Revisor, que sí puede verlas todas.</summary>
    SinAsignar,

    /// <summary>Varias empresas y ninguna elegida.</summary>
    ElegirEmpresa,

    /// <summary>Hay empresa: se muestra el tablero.</summary>
    Tablero,
}
