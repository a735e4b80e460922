using DescargaXML.Instalador.Infraestructura;
using DescargaXML.Instalador.Modelo;

namespace DescargaXML.Instalador.Pasos;

/// <summary>Prepara el servidor: IIS y el Hosting Bundle.</summary>
public static class Requisitos
{
    /// <summary>Activa IIS y/o instala el Hosting Bundle si falta; no hace nada si ya está listo.</summary>
    public static void Asegurar(IProgress<AvanceInstalacion> progreso, ISistema sistema, RutasPaquete paquete)
    {
        // IIS goes first because the Hosting Bundle installs an IIS module. Installing the bundle
        // without IIS leaves that module missing.
        if (!sistema.IisActivo())
        {
            progreso.Report(AvanceInstalacion.Info("Activando IIS (puede tardar unos minutos)…"));
            sistema.ActivarIis();
        }
        if (sistema.HostingBundleInstalado())
        {
            return;
        }
        // A missing bundle file in the package is an error only when the bundle is not already
        // installed.
        var instalador = paquete.HostingBundle
            ?? throw new ErrorInstalacion("Falta el Hosting Bundle de .NET 10 en la carpeta 'requisitos' del paquete.");
        progreso.Report(AvanceInstalacion.Info("Instalando el Hosting Bundle de .NET 10…"));
        sistema.InstalarHostingBundle(instalador);
    }
}
