namespace DescargaXML.Core.Servicios;

public enum EstadoIdentidadBase
{
    Legible,
    NoExiste,
    SinPermiso,
    NoSeLee,
    PendienteContabilidad = NoExiste,
    PermisoDenegado = SinPermiso,
    Ilegible = NoSeLee,
    Error = NoSeLee
}
