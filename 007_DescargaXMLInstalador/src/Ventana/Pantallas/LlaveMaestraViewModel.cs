/*
 * Shows a newly generated master key and lets the user copy it to the clipboard or save it to a
 * file. Copying and saving only update Mensaje with the outcome. Moving on depends only on the
 * confirmation checkbox.
 */
using System.IO;
using DescargaXML.Instalador.Infraestructura;
using DescargaXML.Instalador.Ventana.Base;

namespace DescargaXML.Instalador.Ventana.Pantallas;

/// <summary>Solo hay llave nueva cuando no quedó registrada en esta máquina: la muestra una vez.</summary>
public sealed class LlaveMaestraViewModel : PantallaBase
{
    private readonly IServiciosVentana _ui;
    private string? _mensaje;
    private bool _yaLaGuarde;

    public LlaveMaestraViewModel(EstadoAsistente e, IServiciosVentana ui)
    {
        _ui = ui;
        // When no new key is recorded in the state, an empty string is shown.
        Llave = e.LlaveNueva ?? "";
        CopiarComando = new Comando(() => Mensaje = _ui.Copiar(Llave)
            ? "Copiada al portapapeles. Pégala en tu gestor de contraseñas."
            : "Windows no dejó usar el portapapeles. Selecciona la llave y cópiala con Ctrl+C.");
        // The last lambda formats an exception as "No pude guardarla: ...". Guardar itself already
        // reports IO and access errors with the path included.
        GuardarComando = new Comando(Guardar, null, ex => Mensaje = "No pude guardarla: " + ex.Message);
    }

    public override string Titulo => "Llave maestra";

    public override string Descripcion =>
        "Guárdala FUERA de este servidor (gestor de contraseñas). Sin ella, un respaldo de la base no " +
        "sirve porque las e.firmas quedan ilegibles. No se vuelve a mostrar.";

    public string Llave { get; }

    public Comando CopiarComando { get; }

    public Comando GuardarComando { get; }

    public string? Mensaje
    {
        get => _mensaje;
        private set => Set(ref _mensaje, value);
    }

    public string TextoYaLaGuarde => "Ya la guardé en un lugar seguro";

    public bool YaLaGuarde
    {
        get => _yaLaGuarde;
        set
        {
            // PuedeSeguir depends on this checkbox alone, so copying or saving the key is not
            // required to continue.
            if (Set(ref _yaLaGuarde, value)) Avisar(nameof(PuedeSeguir));
        }
    }

    public override bool PuedeSeguir => YaLaGuarde;

    public override IEnumerable<string> LineasRegistro() =>
        new[] { "Llave maestra nueva mostrada; el usuario confirmó que la guardó." };

    private void Guardar()
    {
        var ruta = _ui.ElegirArchivoGuardar("llave-maestra-control-agent.txt");
        // A null path means the dialog was cancelled, and nothing is written.
        if (ruta is null) return;  // cancelado
        try
        {
            // Writes a header naming the machine and the environment variable, then the key on its
            // own line. An existing file at that path is overwritten.
            File.WriteAllText(ruta,
                $"Llave maestra de Control Agent del servidor {Environment.MachineName} " +
                $"(variable DESCARGAXML_MASTER_KEY):{Environment.NewLine}{Llave}{Environment.NewLine}");
            Mensaje = $"Guardada en {ruta}. Muévela fuera de este servidor.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Mensaje = $"No pude guardarla en {ruta}: {ex.Message}";
        }
    }
}
