using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Impuestos.Iva;

public sealed record DesgloseAcreditableIva(decimal DirectoNacional, decimal ProporcionalNacional, decimal Importacion,
  decimal BaseImportacion, bool HayImportacion, decimal DirectoBruto, decimal ProporcionalBruto, decimal ImportacionBruto)
{
  public decimal Bruto => DirectoBruto + ProporcionalBruto + ImportacionBruto;

  public static DesgloseAcreditableIva De(ResultadoDeterminacion r)
  {
    var importaciones = r.Renglones
      .Where(x => x.Renglon.Origen == OrigenRenglonIva.Importacion && x.Cuenta).ToList();

    // Import rows are split with that same UsoComun/method test, so each import lands in exactly
    // one of the two sums.
    var importNacional = importaciones.Where(x => x.Renglon.Destino == DestinoIva.UsoComun
      && r.Metodo != MetodoIva.TodoAcreditable).Sum(x => x.Acreditable);
    var importDirecta = importaciones.Where(x => !(x.Renglon.Destino == DestinoIva.UsoComun
      && r.Metodo != MetodoIva.TodoAcreditable)).Sum(x => x.Acreditable);
    var importDiferida = importaciones.Sum(x => x.Diferido);

    // Only rows on the received side are taken, and import rows are excluded.
    var noImportados = r.Renglones.Where(x => x.Renglon.Lado == LadoIva.Recibido
      && x.Renglon.Origen != OrigenRenglonIva.Importacion && x.Cuenta).ToList();

    // Deferred amounts on proportional rows go into ProporcionalBruto, and the rest go into
    // DirectoBruto.
    var diferidoYaAcreditado = noImportados.Where(x => x.Renglon.Destino == DestinoIva.UsoComun
      && r.Metodo != MetodoIva.TodoAcreditable).Sum(x => x.Diferido);
    var diferidoPorAcreditar = noImportados.Where(x => !(x.Renglon.Destino == DestinoIva.UsoComun
      && r.Metodo != MetodoIva.TodoAcreditable)).Sum(x => x.Diferido);

    // Example: AcreditableDirecto 1000 with 200 of direct imports leaves DirectoNacional at 800.
    var directo = r.AcreditableDirecto - importDirecta;
    var proporcional = r.AcreditableProporcional - importNacional;

    return new DesgloseAcreditableIva(
      DirectoNacional: directo,
      ProporcionalNacional: proporcional,
      Importacion: importDirecta + importNacional,
      BaseImportacion: importaciones.Sum(x => x.Renglon.Base16),
      HayImportacion: importaciones.Count > 0,
      DirectoBruto: directo + diferidoPorAcreditar,
      ProporcionalBruto: proporcional + diferidoYaAcreditado,
      ImportacionBruto: importDirecta + importNacional + importDiferida);
  }
}
