namespace DescargaXML.Web.Pages.Cfdis;

/// <summary>Qué columnas muestra el reporte partida por partida.</summary>
public enum VistaDetallado
{
    /// <summary>Cada concepto en su renglón, con sus campos completos.</summary>
    Partidas,

    /// <summary>Uno por producto o servicio: solo qué se compró y cuánto.</summary>
    PorProducto,
    }
