/*
 * Installs the HTTPS certificate tool beside an installed site and registers a scheduled task that
 * runs it as SYSTEM. InstalarOAvisar first checks that the package carries the tool and that the
 * update service allows touching the site. It then reads the site name from the installation
 * config, stops anything running in the tool folder, copies the tool and registers the task with
 * the XML built by XmlTarea. Each failure it handles ends as a warning in the progress report
 * rather than an exception, because the site itself is already installed at this point.
 */
using System.Security;
using DescargaXML.Core.Instalacion;
using DescargaXML.Instalador.Infraestructura;
using DescargaXML.Instalador.Modelo;

namespace DescargaXML.Instalador.Pasos;

/// <summary>
/// La herramienta de certificados HTTPS (ControlAgent.Certificados.exe) y la tarea programada que la
/// corre como SYSTEM. Va con la instalación que tiene el servicio de actualización.
/// </summary>
public sealed class HerramientaCertificados(ISistema sistema, RutasPaquete paquete, UbicacionesCertificados ubicaciones)
{
    /// <summary>
    /// Name the task is registered under; it is also quoted in the progress message.
    /// </summary>
    public const string NombreTarea = "Control Agent Certificados";
    /// <summary>
    /// Joined to the tool folder to form the task's command and, through its directory, the working
    /// directory.
    /// </summary>
    public const string Ejecutable = "ControlAgent.Certificados.exe";

    /// <summary>Si falla, el sitio ya quedó listo: se reporta y se sigue.</summary>
    public void InstalarOAvisar(string carpetaSitio, bool? procesarJobs, ServicioActualizacion actualizador, IProgress<AvanceInstalacion> p)
    {
        // Without the tool in the package, this only warns and returns before any file or task is
        // touched.
        if (!paquete.TraeCertificados)
        {
            p.Report(AvanceInstalacion.Aviso("Este paquete no trae la herramienta de certificados HTTPS."));
            return;
        }

        // A non-null reason from the update service means the tool must be left alone; that reason
        // text is appended to the warning.
        var motivo = actualizador.MotivoNoTocar(carpetaSitio, procesarJobs);
        if (motivo is not null)
        {
            p.Report(AvanceInstalacion.Aviso("La herramienta de certificados HTTPS no se tocó. " + motivo));
            return;
        }

        try
        {
            // The site name from the installation config becomes both the --sitio argument and the
            // task description.
            var sitio = ConfiguracionInstalacion.Leer(Path.Combine(carpetaSitio, ConfiguracionInstalacion.NombreArchivo)).Sitio;
            p.Report(AvanceInstalacion.Info("Copiando la herramienta de certificados HTTPS…"));
            // A positive count of processes found in the tool folder is treated as the tool still
            // being open, so the copy is skipped and the error falls through to the warning below.
            if (sistema.TerminarProcesosEnCarpeta(ubicaciones.Carpeta) > 0)
                throw new ErrorInstalacion($"La herramienta de certificados sigue abierta en {ubicaciones.Carpeta}.");
            sistema.CopiarCarpeta(paquete.Certificados, ubicaciones.Carpeta);
            // DateTime.Now as the start boundary makes the 5-minute repetition begin at install
            // time.
            sistema.RegistrarTareaProgramada(NombreTarea, XmlTarea(Path.Combine(ubicaciones.Carpeta, Ejecutable), sitio, DateTime.Now));
            p.Report(AvanceInstalacion.Info("La tarea «" + NombreTarea + "» revisa los certificados HTTPS cada 5 minutos."));
        }
        catch (Exception error) when (error is ErrorInstalacion or IOException or UnauthorizedAccessException or InvalidOperationException
            or InvalidDataException or System.ComponentModel.Win32Exception)
        {
            // Only the listed exception types become this warning; any other exception propagates
            // to the caller.
            p.Report(AvanceInstalacion.Aviso("El sitio quedó listo, pero la herramienta de certificados HTTPS no quedó instalada: "
                + error.Message + " Corre Instalar.exe y elige Reparar para reintentarlo."));
        }
    }

    /// <summary>
    /// La tarea: como SYSTEM, al arrancar Windows y cada 5 minutos desde ahora; una sola corrida a la vez.
    /// </summary>
    public static string XmlTarea(string ejecutable, string sitio, DateTime desde) =>
        $"""
        <?xml version="1.0" encoding="UTF-16"?>
        <Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
          <RegistrationInfo>
            <Description>Control Agent: certificados HTTPS del sitio {SecurityElement.Escape(sitio)}.</Description>
          </RegistrationInfo>
          <Triggers>
            <BootTrigger>
              <Enabled>true</Enabled>
            </BootTrigger>
            <TimeTrigger>
              <Repetition>
                <Interval>PT5M</Interval>
                <StopAtDurationEnd>false</StopAtDurationEnd>
              </Repetition>
              <StartBoundary>{desde:yyyy-MM-ddTHH:mm:ss}</StartBoundary>
              <Enabled>true</Enabled>
            </TimeTrigger>
          </Triggers>
          <Principals>
            <Principal id="Author">
              <UserId>S-1-5-18</UserId>
              <RunLevel>HighestAvailable</RunLevel>
            </Principal>
          </Principals>
          <Settings>
            <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
            <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
            <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
            <StartWhenAvailable>true</StartWhenAvailable>
            <ExecutionTimeLimit>PT30M</ExecutionTimeLimit>
            <Enabled>true</Enabled>
          </Settings>
          <Actions Context="Author">
            <Exec>
              <Command>{SecurityElement.Escape(ejecutable)}</Command>
              <Arguments>--sitio "{SecurityElement.Escape(sitio)}"</Arguments>
              <WorkingDirectory>{SecurityElement.Escape(Path.GetDirectoryName(ejecutable))}</WorkingDirectory>
            </Exec>
          </Actions>
        </Task>
        """;
}
