/*
 * Builds the view model for each wizard screen and gives it the shared EstadoAsistente plus only
 * the system, IIS, SQL, window and execution services that screen uses. The window code makes one
 * factory per run, and the AsistenteViewModel asks it for a screen by its Pantalla value. Because
 * of that, every screen built by the same factory reads and writes the same state object.
 */
using DescargaXML.Instalador.Desinstalacion;
using DescargaXML.Instalador.Infraestructura;
using DescargaXML.Instalador.Modelo;
using DescargaXML.Instalador.Pasos;
using DescargaXML.Instalador.Ventana.Pantallas;

namespace DescargaXML.Instalador.Ventana;

/// <summary>
/// Fuera del ViewModel a propósito, igual que <see cref="NavegadorAsistente"/> y
/// <see cref="ProgresoAsistente"/>: crea cada pantalla con el estado, los servicios de
/// ejecución y los adaptadores de infraestructura que necesita.
/// </summary>
public sealed class FabricaPantallas
{
    private readonly EstadoAsistente _estado;
    private readonly ISistema _sistema;
    private readonly IIis _iis;
    private readonly ISqlAdmin _sql;
    /// <summary>
    /// This is null in the uninstall window, which has no package. ServiciosEjecucion is null in
    /// the install window when the package could not be read.
    /// </summary>
    private readonly RutasPaquete? _paquete;
    private readonly ServiciosEjecucion? _ejecucion;
    private readonly IServiciosVentana _ui;
    private readonly Action<string> _registrar;
    private readonly string _carpetaPorDefecto;
    private readonly string _rutaRegistro;
    private readonly string _versionTexto;

    public FabricaPantallas(
        EstadoAsistente estado,
        ISistema sistema,
        IIis iis,
        ISqlAdmin sql,
        RutasPaquete? paquete,
        ServiciosEjecucion? ejecucion,
        IServiciosVentana ui,
        Action<string> registrar,
        string carpetaPorDefecto,
        string rutaRegistro,
        string versionTexto)
    {
        _estado = estado;
        _sistema = sistema;
        _iis = iis;
        _sql = sql;
        _paquete = paquete;
        _ejecucion = ejecucion;
        _ui = ui;
        _registrar = registrar;
        _carpetaPorDefecto = carpetaPorDefecto;
        _rutaRegistro = rutaRegistro;
        _versionTexto = versionTexto;
    }

    /// <summary>
    /// Any Pantalla value without its own arm, Pantalla.Error included, falls to ErrorViewModel.
    /// The `!` on the package and execution services only silences nullability warnings, so
    /// Requisitos and Instalando receive whatever value the factory was built with, null included.
    /// </summary>
    public IPantalla Crear(Pantalla pantalla) => pantalla switch
    {
        Pantalla.Bienvenida => new BienvenidaViewModel(_estado, _sistema, _ui, _ejecucion, _carpetaPorDefecto, _versionTexto),
        Pantalla.Requisitos => new RequisitosViewModel(_estado, _sistema, _paquete!),
        Pantalla.Sitio => new SitioViewModel(_estado, _iis, _sistema, _ui),
        Pantalla.SqlServer => new SqlServerViewModel(_estado, _sistema, _sql),
        Pantalla.LlaveExistente => new LlaveExistenteViewModel(_estado, _sistema),
        Pantalla.Add => new AddViewModel(_estado, _sistema),
        Pantalla.UsuarioInicial => new UsuarioInicialViewModel(_estado),
        Pantalla.Resumen => new ResumenViewModel(_estado, _versionTexto),
        Pantalla.Instalando => new InstalandoViewModel(_estado, _sistema, _ejecucion!, _ui, _registrar),
        Pantalla.LlaveMaestra => new LlaveMaestraViewModel(_estado, _ui),
        Pantalla.Listo => new ListoViewModel(_estado, _ui, _rutaRegistro, _versionTexto),
        Pantalla.Desinstalar => new DesinstalarViewModel(_estado, _ui),
        _ => new ErrorViewModel(_estado, _ui, _rutaRegistro),
    };
}
