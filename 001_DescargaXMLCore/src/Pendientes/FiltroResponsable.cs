using System.Globalization;

namespace DescargaXML.Core.Pendientes;

/// <summary>
/// Filtro por <c>PendienteCliente.ResponsableId</c>. Es una unión discriminada: <see cref="Cualquiera"/>,
/// <see cref="SinResponsable"/> o un usuario concreto (<see cref="De"/>) — no son tres booleanos que se
/// pudieran contradecir. Forma parte del alcance de resumen: los tableros respetan el mismo filtro que la
/// lista a la que conducen.
/// </summary>
public sealed record FiltroResponsable(bool Todos, int? UsuarioId)
{
    public static readonly FiltroResponsable Cualquiera = new(Todos: true, UsuarioId: null);
    public static readonly FiltroResponsable SinResponsable = new(Todos: false, UsuarioId: null);

    public static FiltroResponsable De(int usuarioId) => new(Todos: false, UsuarioId: usuarioId);

    /// <summary>
    /// Interpreta la cadena de los parámetros de consulta (<c>responsable</c>). Vacía o desconocida →
    /// <see cref="Cualquiera"/>: un valor raro ha de ensanchar, nunca estrechar en silencio.
    /// </summary>
    public static FiltroResponsable Leer(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto)) return Cualquiera;
        // Trimmed first, so " SIN " still selects unassigned items.
        string valor = texto.Trim();
        if (valor.Equals("sin", StringComparison.OrdinalIgnoreCase)) return SinResponsable;
        // NumberStyles.None rejects signs, spaces and separators, so "-3", "+3", "0" and values
        // beyond int range all fall back to Cualquiera.
        return int.TryParse(valor, NumberStyles.None, CultureInfo.InvariantCulture, out int id) && id > 0
            ? De(id)
            : Cualquiera;
    }

    /// <summary>
    /// La forma en que viaja en un enlace (cadena de consulta de un tablero): <c>null</c> = cualquiera,
    /// <c>"sin"</c> = solo sin asignar, el Id = de un usuario. Inversa exacta de <see cref="Leer"/>.
    /// </summary>
    public string? Texto => Todos ? null : UsuarioId is int id ? id.ToString(CultureInfo.InvariantCulture) : "sin";
}
