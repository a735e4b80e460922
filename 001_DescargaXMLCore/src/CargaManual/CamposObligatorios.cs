namespace DescargaXML.Core.CargaManual;

/// <summary>Los datos sin los que un documento no se puede guardar, según su tipo.</summary>
public static class CamposObligatorios
{
    /// <summary>Nombres de los datos que faltan; vacía si el documento está completo.</summary>
    public static IReadOnlyList<string> Faltantes(DatosDocumento d)
    {
        var faltan = new List<string>();
        if (d.Tipo is not { } tipo)
        {
            faltan.Add("tipo de documento");
            return faltan;
        }
        if (d.Fecha is null) faltan.Add("fecha");

        switch (tipo)
        {
            case TipoDocumentoCargado.DeclaracionMensual or TipoDocumentoCargado.Diot or TipoDocumentoCargado.DeclaracionAnual:
                if (d.DocumentoDeclaracion is null) faltan.Add("documento de la declaración");
                if (string.IsNullOrWhiteSpace(d.NumeroOperacion)) faltan.Add("número de operación");
                if (d.Ejercicio is null) faltan.Add("ejercicio");
                if (tipo != TipoDocumentoCargado.DeclaracionAnual && d.Periodo is null) faltan.Add("periodo");
                // Un importe que no se pudo leer como número llega negativo.
                if (d.ImporteACargo < 0) faltan.Add("importe a cargo válido");
                break;
            case TipoDocumentoCargado.AcuseContabilidad:
                if (string.IsNullOrWhiteSpace(d.Folio)) faltan.Add("folio");
                if (d.TipoAcuse is null) faltan.Add("tipo de acuse");
                if (d.Estatus is null) faltan.Add("estatus");
                if (d.TipoArchivo is null) faltan.Add("tipo de archivo");
                if (d.Ejercicio is null) faltan.Add("ejercicio");
                if (d.Periodo is null) faltan.Add("periodo");
                break;
            case TipoDocumentoCargado.OpinionSat or TipoDocumentoCargado.OpinionImss:
                if (d.Sentido is null) faltan.Add("sentido");
                break;
        }
        return faltan;
    }
}
