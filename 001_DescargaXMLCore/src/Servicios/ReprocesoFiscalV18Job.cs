using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Pendientes;
using Hangfire;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Servicios;

/// <summary>
/// Reproceso fiscal, por lotes, de los CFDI cuyo XML ya esta guardado.
/// </summary>
public sealed class ReprocesoFiscalV18Job
{
    private const int TamanoLote = 200;

    private readonly AppDbContext _db;
    private readonly IAlmacenArchivos _almacen;
    /// <summary>
    /// Optional and may be null.
    /// </summary>
    private readonly IAvisoPendientes? _avisoPendientes;

    public ReprocesoFiscalV18Job(AppDbContext db, IAlmacenArchivos almacen, IAvisoPendientes? avisoPendientes = null)
    {
        _avisoPendientes = avisoPendientes;
        _db = db;
        _almacen = almacen;
    }

    /// <summary>
    /// Caps text at 4000 characters. A 5000-character message keeps its first 4000.
    /// </summary>
    private static string Recortar(string texto)
        => texto.Length > 4000 ? texto[..4000] : texto;
}
