using DescargaXML.Instalador.Modelo;

namespace DescargaXML.Instalador.Infraestructura;

/// <summary>
/// Todo lo que el instalador le pide al sistema operativo.
/// </summary>
/// <remarks>
/// Si una operación puede fallar por permiso, archivo o espacio, vive acá.
/// No hay <c>try/catch</c> en el código de pasos: capturar lo que esperamos
/// y dejar pasar el resto.
/// </remarks>
public interface ISistema
{
    /// <summary>
    /// Firewall, service, IIS and machine-variable changes all need an elevated process.
    /// </summary>
    bool EsAdministrador();
    string? LeerVariableMaquina(string nombre);
    /// <summary>
    /// Machine scope: services and new processes see it. Processes already running keep the old
    /// value.
    /// </summary>
    void FijarVariableMaquina(string nombre,string valor);
    bool IisActivo();
    void ActivarIis();
    bool HostingBundleInstalado();
    /// <param name="rutaInstalador">Ejecutable que descomprime y corre en silencio.</param>
    void InstalarHostingBundle(string rutaInstalador);
    /// <summary>Todas las instancias de SQL Server que el equipo tenga instaladas.</summary>
    IReadOnlyList<string> InstanciasSqlLocales();
    /// <summary>Conectar y soltar. No abre nada que quede escuchando.</summary>
    bool PuertoLibre(int puerto);
    /// <summary>
    /// Check these together with PuertoLibre. A port can be unused and still fall inside a reserved
    /// range.
    /// </summary>
    IReadOnlyList<(int Inicio,int Fin)> RangosPuertosReservados();
    /// <summary>Crea o reemplaza la regla: una segunda instalación la reusa.</summary>
    void AbrirPuertoFirewall(string nombreRegla,int puerto);
    /// <summary>En silencio si ya tiene el permiso.</summary>
    void DarModificar(string carpeta,string identidad);
    /// <summary>En silencio si ya tiene el permiso.</summary>
    void DarLecturaEjecucion(string carpeta,string identidad);
    /// <summary>Copia el contenido de <paramref name="origen"/> dentro de <paramref name="destino"/> y protege lo conocido.</summary>
    void CopiarCarpeta(string origen,string destino);
    /// <summary>Solo el dueño y los administradores. Si la carpeta es del dueño NO alcanza con la herencia.</summary>
    void ProtegerArchivo(string ruta,string identidad);
    /// <summary>
    /// This restarts IIS as a whole, not just one site. ReinicioIis records whether it is wanted.
    /// </summary>
    void ReiniciarIis();
    /// <summary>Si no existe o Windows no responde, <see cref="EstadoServicioWindows.NoExiste"/>.</summary>
    EstadoServicioWindows EstadoServicio(string nombre);
    /// <summary>En silencio si ya está quieto.</summary>
    void DetenerServicio(string nombre);
    /// <summary>En silencio si ya corre.</summary>
    void IniciarServicio(string nombre);
    void RegistrarServicio(ServicioWindows servicio);
    /// <summary>Misma idea que <see cref="ProtegerArchivo"/> pero sobre todo el árbol.</summary>
    void ProtegerCarpeta(string carpeta);
    /// <summary>
    /// With exigirExito false, any answer within the limit counts, even an error status.
    /// </summary>
    Task<bool> RespondeAsync(string url,TimeSpan limite,bool exigirExito);
    IReadOnlyList<DireccionRed> DireccionesIpv4Activas();
    /// <remarks>No puede tirar la instalación.</remarks>
    void CopiarIcono(string destino);
    void CrearAccesoDirecto(string nombreArchivo,string contenido);
    /// <summary>En silencio si no está.</summary>
    void EliminarServicio(string nombre);
    /// <summary>En silencio si no está.</summary>
    void QuitarReglaFirewall(string nombreRegla);
    /// <summary>En silencio si no está.</summary>
    void BorrarCarpeta(string carpeta);
    /// <summary>En silencio si no está o hay algo adentro.</summary>
    void BorrarCarpetaSiVacia(string carpeta);
    /// <summary>Borra por dentro dejando intacto lo que esté en <paramref name="conservar"/> (rutas del sistema).</summary>
    void BorrarCarpetaExcepto(string carpeta,IReadOnlyCollection<string> conservar);
    /// <summary>En silencio si no está.</summary>
    void BorrarArchivo(string ruta);
    /// <summary>En silencio si el original no está.</summary>
    void CopiarArchivo(string origen,string destino);
    /// <summary>Bytes que ocupa adentro, del mismo número que muestra el Explorador. 0 si no existe.</summary>
    long TamanoArchivo(string ruta);
    /// <summary>Todo lo que hay adentro, en bytes. 0 si no existe.</summary>
    long TamanoCarpeta(string carpeta);
    bool ExisteArchivo(string ruta);
    /// <summary>Crea o reemplaza el texto. Falla si hay algo que no se puede escribir.</summary>
    void EscribirArchivo(string ruta,string contenido);
    /// <summary>Termina los que usen un archivo de esa carpeta, para poder borrarla. Devuelve cuántos siguen abiertos.</summary>
    int TerminarProcesosEnCarpeta(string carpeta);
    /// <summary>
    /// Counterpart of FijarVariableMaquina. Running processes keep the value they already read.
    /// </summary>
    void BorrarVariableMaquina(string nombre);
    void BorrarAccesoDirecto(string nombreArchivo);
    /// <summary>Lo recarga la tarea programada de una instalación existente.</summary>
    void RegistrarTareaProgramada(string nombre,string xml);
    /// <summary>
    /// Counterpart of RegistrarTareaProgramada.
    /// </summary>
    void QuitarTareaProgramada(string nombre);
}
