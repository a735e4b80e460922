/*
 * The screen shown when a run fails. It displays the error, masked through
 * EstadoAsistente.Ocultar, and the log path. If the run produced a new master key, it also shows
 * that key. Cerrar stays blocked until the operator marks that the key is saved. Both copy
 * commands report clipboard success or failure in MensajeCopia.
 */
using DescargaXML.Instalador.Ventana.Base;

namespace DescargaXML.Instalador.Ventana.Pantallas;

public sealed class ErrorViewModel : PantallaBase
{
    private readonly IServiciosVentana _ui;
    private bool _yaLaGuarde;
    private string? _mensajeCopia;

    public ErrorViewModel(EstadoAsistente e, IServiciosVentana ui, string rutaRegistro)
    {
        _ui = ui;
        // Masked once at construction, with a fixed text when the state holds no error.
        Mensaje = e.Ocultar(e.Error ?? "Error desconocido.");
        RutaRegistro = rutaRegistro;
        // A snapshot of the new key; HayLlave and PuedeSeguir depend only on this value.
        Llave = e.LlaveNueva;

        // El detalle que se copia no lleva la llave, porque va a parar a un ticket o a un chat.
        CopiarDetalleComando = new Comando(() => MensajeCopia = _ui.Copiar(Mensaje + Environment.NewLine
            + "Registro: " + RutaRegistro)
            ? "Detalle copiado." : "Windows no dejó usar el portapapeles.");
        // With no key, an empty string is copied.
        CopiarLlaveComando = new Comando(() => MensajeCopia = _ui.Copiar(Llave ?? "")
            ? "Llave copiada." : "Windows no dejó usar el portapapeles. Selecciónala y cópiala con Ctrl+C.");
    }

    public override string Titulo => "No se pudo terminar";

    public override string? TextoSiguiente => "Cerrar";

    public string Mensaje { get; }
    public string RutaRegistro { get; }
    public string? Llave { get; }
    public bool HayLlave => Llave is not null;

    public string TextoLlave => "Esta corrida ya generó la llave maestra y la dejó en el servidor. Guárdala fuera antes de cerrar; la siguiente corrida la reutiliza.";

    /// <summary>El botón de cerrar se desbloquea cuando el operador marca que ya guardó la llave.</summary>
    public bool YaLaGuarde
    {
        get => _yaLaGuarde;
        // PuedeSeguir depends on this flag, so it is re-announced only when the value really
        // changes.
        set { if (Set(ref _yaLaGuarde, value)) Avisar(nameof(PuedeSeguir)); }
    }

    public string? MensajeCopia
    {
        get => _mensajeCopia;
        private set => Set(ref _mensajeCopia, value);
    }

    public Comando CopiarDetalleComando { get; }
    public Comando CopiarLlaveComando { get; }

    /// <summary>
    /// With no new key, closing is always allowed.
    /// </summary>
    public override bool PuedeSeguir => !HayLlave || YaLaGuarde;
}
