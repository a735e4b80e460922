namespace DescargaXML.Instalador.Ventana.Pantallas;

/// <summary>Lo que el asistente sabe de un prerrequisito antes de pedirlo.</summary>
public enum EstadoRequisito
{
    /// <summary>
    /// Of the three states, only Falta needs the user to act before continuing.
    /// </summary>
    Listo,
    /// <summary>Falta, pero el paquete lo trae y el asistente lo pone solo.</summary>
    SeInstalara,
    /// <summary>Falta y no hay de dónde sacarlo: hay que bajarlo a mano.</summary>
    Falta
}
