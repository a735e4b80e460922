namespace DescargaXML.Core.Dominio;

/// <summary>Preferencias de menú del usuario.</summary>
public sealed record PreferenciasMenu(PosicionMenu Posicion, bool Encogido)
{
    public static PreferenciasMenu PorOmision { get; } = new(PosicionMenu.Arriba, false);
}
