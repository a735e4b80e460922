using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Servicios;

/// <summary>Las palabras con las que la app avisa, para contar siempre lo mismo y no seis cosas distintas. No son catálogo de negocio: enuncia lo que la app observó, y dice qué se puede hacer. El nombre no sale aquí: llega como dato.</summary>
public static class TextosBaseContable
{
    public const string RevisaSeccion = "Revisa la sección Contabilidad de la empresa.";
    public const string AvisaAdministrador = "Avisa a un administrador.";

    /// <summary>Por qué no se lee, en una frase corta que quepa en una línea: sale igual en el aviso de inicio y en la revisión de fondo.</summary>
    public static string EstadoCorto(EstadoBaseContable estado) => estado switch
    {
        EstadoBaseContable.IdentificadorCambiado => "su identificador cambió",
        EstadoBaseContable.RfcDistinto => "su RFC no es el de la empresa",
        EstadoBaseContable.NoExiste => "ya no existe en el servidor",
        EstadoBaseContable.SinPermiso => "la app no tiene permiso para leerla",
        EstadoBaseContable.NoSeLee => "no se pudo leer ahora",
        _ => "no está vigente",
    };

    /// <summary>El aviso de una base: el alias manda, nunca el nombre técnico.</summary>
    public static string Aviso(AvisoBaseContable aviso, string accion = RevisaSeccion)
        => $"La contabilidad {aviso.Alias} de {aviso.Empresa} no se está leyendo: {EstadoCorto(aviso.Estado)}. {accion}";
}
