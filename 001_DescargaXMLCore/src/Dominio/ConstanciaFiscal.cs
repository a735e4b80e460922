/*
 * Describes one tax-status PDF fetched for a company: PdfPorGuardar holds the bytes, ArchivoId and
 * Archivo point to the stored file, and two nullable timestamps record later reads.
 */
using System;

namespace DescargaXML.Core.Dominio;

public class ConstanciaFiscal
{
    public int Id { get; set; }
    public int EmpresaId { get; set; }
    public Empresa? Empresa { get; set; }
    public DateTime DescargadaUtc { get; set; }
    public OrigenLote Origen { get; set; }
    public byte[]? PdfPorGuardar { get; set; }
    public int? ArchivoId { get; set; }
    public ArchivoAlmacen? Archivo { get; set; }
    public int TamanoBytes { get; set; }
    public DateTime? ObligacionesLeidasUtc { get; set; }
    public DateTime? RegimenesLeidosUtc { get; set; }
}
