/*
 * Checks the server's prerequisites once, in the constructor, and shows them as a fixed list. Each
 * row is Listo, SeInstalara (to be installed later) or Falta, and any Falta row blocks moving on.
 * The check for local SQL instances runs only for a fresh install.
 */
using DescargaXML.Instalador.Infraestructura;
using DescargaXML.Instalador.Modelo;

namespace DescargaXML.Instalador.Ventana.Pantallas;

/// <summary>Fila de la revisión de requisitos: estado y texto explicado con el paquete de origen.</summary>
public sealed record Requisito(string Nombre, EstadoRequisito Estado, string Detalle);

public sealed class RequisitosViewModel : PantallaBase
{
    public RequisitosViewModel(EstadoAsistente e, ISistema s, RutasPaquete paquete)
    {
        // The administrator row is always Listo; no check is made for it here.
        var lista = new List<Requisito>
        {
            new("Administrador", EstadoRequisito.Listo, "El instalador corre como administrador."),
        };
        lista.Add(s.IisActivo()
            ? new Requisito("IIS", EstadoRequisito.Listo, "IIS está activo.")
            : new Requisito("IIS", EstadoRequisito.SeInstalara,
                "Se activará IIS (puede tardar unos minutos)."));
        // For the hosting bundle, an installed copy takes precedence. Otherwise it is installable
        // only if the package carries it, and missing if not.
        if (s.HostingBundleInstalado())
            lista.Add(new Requisito(".NET 10 Hosting Bundle", EstadoRequisito.Listo, "Ya está instalado."));
        else if (paquete.HostingBundle is not null)
            lista.Add(new Requisito(".NET 10 Hosting Bundle", EstadoRequisito.SeInstalara,
                "Se instalará desde la carpeta 'requisitos' del paquete."));
        else
            lista.Add(new Requisito(".NET 10 Hosting Bundle", EstadoRequisito.Falta,
                "Falta el Hosting Bundle de .NET 10 en la carpeta 'requisitos' del paquete."));
        // Other actions skip the SQL check, so it can never block them.
        if (e.Accion == AccionAsistente.Instalar)
        {
            var instancias = s.InstanciasSqlLocales();
            lista.Add(instancias.Count > 0
                ? new Requisito("SQL Server", EstadoRequisito.Listo,
                    $"Instancias encontradas: {string.Join(", ", instancias)}.")
                : new Requisito("SQL Server", EstadoRequisito.Falta,
                    "No encontré SQL Server en este servidor. Instálalo (CONTPAQi trae la instancia COMPAC) " +
                    "y vuelve a correr el instalador."));
        }
        Requisitos = lista;
    }

    public override string Titulo => "Requisitos";

    public override string Descripcion =>
        "Lo que falte se instala al final, cuando confirmes en el resumen.";

    public IReadOnlyList<Requisito> Requisitos { get; }

    /// <summary>
    /// Rows marked SeInstalara do not block; only Falta does.
    /// </summary>
    public override bool PuedeSeguir => Requisitos.All(r => r.Estado != EstadoRequisito.Falta);

    /// <summary>
    /// Logs one line per row with its name and state.
    /// </summary>
    public override IEnumerable<string> LineasRegistro() =>
        Requisitos.Select(r => $"Requisito {r.Nombre}: {r.Estado}");
}
