using DescargaXML.Core.Cfdi;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Servicios;

namespace DescargaXML.Core.Infonavit;

/// <summary>Un recibo leído de su XML; <see cref="Nomina"/> es null si el CFDI no trae complemento de nómina.</summary>
public sealed record ReciboNominaLeido(int CfdiId, string Uuid, NominaCfdi? Nomina);

/// <summary>Los recibos que se pudieron leer y cuántos XML no se pudieron leer.</summary>
public sealed record LecturaRecibosNomina(IReadOnlyList<ReciboNominaLeido> Recibos, int LecturasFallidas);

/// <summary>
/// Lee del almacén el XML de cada CFDI de nómina y extrae su complemento. Un CFDI sin archivo o cuyo
/// XML no se puede leer cuenta como lectura fallida y no aparece en los recibos.
/// </summary>
public static class LectorRecibosNomina
{
    public static async Task<LecturaRecibosNomina> LeerAsync(
        IAlmacenArchivos almacen, IEnumerable<CfdiDescargado> cfdis, CancellationToken ct)
    {
        var recibos = new List<ReciboNominaLeido>();
        var fallidas = 0;
        foreach (var c in cfdis)
        {
            if (string.IsNullOrEmpty(c.RutaArchivo))
            {
                fallidas++;
                continue;
            }
            try
            {
                var cfdi = CfdiCompletoParser.Parse(await almacen.LeerAsync(c.RutaArchivo, ct));
                recibos.Add(new ReciboNominaLeido(c.Id, c.Uuid, cfdi.Nomina));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                fallidas++;
            }
        }
        return new LecturaRecibosNomina(recibos, fallidas);
    }
}
