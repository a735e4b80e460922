/*
 * Viewer roles: unreadable, with Patron, or without Patron.
 */
namespace DescargaXML.Core.VisorSat;

public enum RolesVisor
{
    Ilegible,
    Patron,
    SinPatron
}
