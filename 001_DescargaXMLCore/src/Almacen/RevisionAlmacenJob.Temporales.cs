namespace DescargaXML.Core.Almacen;

public sealed partial class RevisionAlmacenJob
{
    /// <summary>
    /// Temporales de más de un día: si el archivo de su registro falta y el temporal trae su misma huella,
    /// se pone en su lugar; los demás se borran.
    /// </summary>
    private async Task LimpiarTemporalesAsync(CancellationToken ct)
    {
        foreach (var temporal in _almacen.ListarTemporales(AntiguedadTemporal))
        {
            var corte = temporal.LastIndexOf(Sufijo, StringComparison.Ordinal);
            if (corte > 0)
            {
                var ruta = temporal[..corte];
                var huella = await HuellaRenglonAsync(ruta, ct);
                if (huella is not null && !await _almacen.ExisteAsync(ruta, ct)
                    && await HuellaTemporalAsync(temporal, ct) == huella)
                {
                    try
                    {
                        if (await _almacen.MoverSinReemplazarAsync(temporal, ruta, ct))
                            continue;
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        // Se reintenta en la próxima pasada: el temporal es la única copia.
                        continue;
                    }
                }
            }
            await BorrarSeguroAsync(temporal, ct);
        }
    }
}
