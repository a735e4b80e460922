namespace DescargaXML.Web.Pages.Reportes;

// Arma el aviso que dice "la lista está vacía": si el usuario filtró, le ofrecemos quitar los
// filtros; si no, le aclaramos que todavía no hay CFDI en esta pantalla.
public static class ListasVacias
{
  /// <summary>Variante para reportes, que sin filtros apunta a "Descargas del SAT".</summary>
  public static ListaVaciaModel Reporte(bool filtrado, string ruta) =>
    !filtrado
      ? new ListaVaciaModel(
          Titulo: "Aún no hay CFDI de este periodo",
          Texto: "La descarga del SAT corre cada noche; revisa el estado de las descargas.",
          BotonTexto: "Ver descargas",
          BotonUrl: "/DescargasSat")
      : new ListaVaciaModel(
          Titulo: "Ningún dato coincide con estos filtros",
          Texto: "Quita algún filtro o amplía el periodo.",
          BotonTexto: "Quitar filtros",
          BotonUrl: ruta);
}
