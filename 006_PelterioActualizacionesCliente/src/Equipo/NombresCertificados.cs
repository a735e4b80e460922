/*
 * Holds the fixed task name and executable file name as constants.
 */
namespace Pelterio.Actualizaciones.Cliente.Equipo;

public static class NombresCertificados
{
    public const string Tarea = "Control Agent Certificados";
    public const string Ejecutable = "ControlAgent.Certificados.exe";
}
