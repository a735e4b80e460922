/*
 * Collects the ADD address, checks its format on every edit, and on advancing probes whether the
 * ADD answers at that address. A failed or thrown probe never blocks the step. It only sets
 * AvisoAdd, and the address is saved anyway. The trimmed address and the warning are written to
 * the shared EstadoAsistente after the probe finishes. Ocupado stays true while the probe runs, so
 * the view can show TextoOcupado.
 */
using DescargaXML.Instalador.Infraestructura;
using DescargaXML.Instalador.Modelo;
using DescargaXML.Instalador.Pasos;
using DescargaXML.Instalador.Ventana.Base;

namespace DescargaXML.Instalador.Ventana.Pantallas;

public sealed class AddViewModel : PantallaBase
{
    private readonly EstadoAsistente _e;
    private readonly ISistema _s;
    private string _url;
    private string? _avisoAdd;
    private bool _ocupado;

    public AddViewModel(EstadoAsistente e, ISistema s)
    {
        _e = e;
        _s = s;
        // Starts from the address already in the shared state, so coming back to this screen shows
        // the earlier value.
        _url = e.UrlAdd;
    }

    public override string Titulo => "ADD";

    public override string Descripcion =>
        "Dirección del ADD de CONTPAQi, donde Control Agent carga los XML descargados.";

    public string Url
    {
        get => _url;
        // A new address makes the old probe warning meaningless, so it is cleared and the format
        // error is re-evaluated.
        set { if (Set(ref _url, value)) { AvisoAdd = null; Cambio(nameof(ErrorUrl)); } }
    }

    /// <summary>
    /// No es falla: el ADD puede encenderse después, y el asistente guarda el dato de todas formas.
    /// </summary>
    public string? AvisoAdd
    {
        get => _avisoAdd;
        private set => Set(ref _avisoAdd, value);
    }

    public bool Ocupado
    {
        get => _ocupado;
        private set => Set(ref _ocupado, value);
    }

    public string TextoOcupado => "Comprobando…";

    /// <summary>
    /// Checked on the trimmed text, the same value AlSeguirAsync stores, so a stray space cannot
    /// pass here and differ later.
    /// </summary>
    public string? ErrorUrl => ValidacionInstalacion.UrlAdd(Url.Trim());

    public override bool PuedeSeguir => ErrorUrl == null;

    public override async Task<bool> AlSeguirAsync()
    {
        var url = Url.Trim();
        Ocupado = true;
        try
        {
            var responde = false;
            try { responde = await ValidacionInstalacion.AddRespondeAsync(_s, url); }
            catch { responde = false; }  // el ADD puede estar bajado ahora mismo y subir después
            AvisoAdd = responde ? null
                : "El ADD no respondió en esa dirección. Se guarda de todos modos; revisa que esté encendido antes de dar de alta empresas.";
        }
        finally { Ocupado = false; }

        // Always returns true: an unreachable ADD is only a warning, never a reason to stay on
        // this screen.
        _e.UrlAdd = url;
        _e.AvisoAdd = AvisoAdd;
        return true;
    }

    public override IEnumerable<string> LineasRegistro()
    {
        yield return $"Dirección del ADD -> {_e.UrlAdd}";
    }
}
