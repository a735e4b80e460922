namespace DescargaXML.Core.Dominio;

/// <summary>
/// Constancia de que el resumen de pendientes se mandó (o se intentó) a un usuario en un día dado.
/// Sirve para que no se repita: un aviso al día por usuario, por más veces que el equipo vuelva a
/// calcular.
/// </summary>
public class EnvioAviso
{
    public int Id { get; set; }
    public int UsuarioId { get; set; }
    public Usuario? Usuario { get; set; }

    /// <summary>
    /// This is a DateOnly with no time part, so every calculation on the same day resolves to the
    /// same date for a user.
    /// </summary>
    public DateOnly Fecha { get; set; }

    public TipoEnvioAviso Tipo { get; set; }
    public EstadoEnvioAviso Estado { get; set; }

    /// <summary>Por qué no se mandó. Null cuando el estado es Enviado: el aviso no explica lo que salió
    /// bien, explica lo que no.</summary>
    public string? Error { get; set; }

    /// <summary>Cifras con las que se mandó, ya con el cuadro de responsable aplicado. Se guardan para
    /// que el panel pueda mostrar qué se le dijo a cada quien sin volver a calcular nada.</summary>
    public int Vencidos { get; set; }
    public int VencenHoy { get; set; }
    public int Proximos { get; set; }
    public int Nuevos { get; set; }
    public int Equipo { get; set; }
    public int SinResponsable { get; set; }

    public DateTime CreadoUtc { get; set; }
}
