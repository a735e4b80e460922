/*
 * Shows the uninstall plan held in EstadoAsistente.Desinstalacion and collects two choices:
 * whether to delete data, and where to put the backup. Both properties read and write the shared
 * state directly, so the plan must be set before this screen's members are used. Deleting can be
 * turned on only when the plan allows it. It then needs an existing backup folder and, on
 * advancing, an explicit confirmation. The lists of what is removed and what is kept are rebuilt
 * from the plan and the current choice on every read.
 */
using System.IO;
using DescargaXML.Instalador.Desinstalacion;
using DescargaXML.Instalador.Ventana.Base;

namespace DescargaXML.Instalador.Ventana.Pantallas;

public sealed class DesinstalarViewModel : PantallaBase
{
    private readonly EstadoAsistente _e;
    private readonly IServiciosVentana _ui;

    public DesinstalarViewModel(EstadoAsistente e, IServiciosVentana ui)
    {
        _e = e;
        _ui = ui;
        ExaminarComando = new Comando(() =>
        {
            // The dialog opens at the current backup folder or, if none is chosen yet, the user's
            // Documents folder.
            var carpeta = _ui.ElegirCarpeta(CarpetaRespaldo
                         ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
            if (carpeta is not null) CarpetaRespaldo = carpeta;
        });
    }

    private PlanDesinstalacion Plan => _e.Desinstalacion!;

    public override string Titulo => "Desinstalar";

    public override string Descripcion => Plan.SoloEntrada
        ? $"Control Agent ({Plan.Sitio}) ya no está instalado en este servidor; solo queda su entrada en Aplicaciones instaladas."
        : $"Vas a desinstalar Control Agent ({Plan.Sitio}) de este servidor.";

    public override string? TextoSiguiente => "Desinstalar";

    /// <summary>
    /// Without deletion the step can always continue; with it, the folder must exist, and a null
    /// folder becomes "", which never exists.
    /// </summary>
    public override bool PuedeSeguir
        => !BorrarDatos || Directory.Exists(CarpetaRespaldo ?? "");

    /// <summary>
    /// El borrado es irreversible y el respaldo se guarda primero: el operador ve la confirmación solo
    /// cuando los datos se van a ir de verdad.
    /// </summary>
    public override Task<bool> AlSeguirAsync()
        => Task.FromResult(!BorrarDatos
                           || _ui.Confirmar($"Se va a borrar la base {Plan.Base} y tus XML de este servidor, después de guardar el respaldo en {CarpetaRespaldo}. ¿Continuar?"));

    public bool PuedeElegirBorrar => Plan.PuedeBorrarDatos;

    public bool MostrarBorrar => !Plan.SoloEntrada;

    /// <summary>
    /// Null when deleting is possible or only the entry remains. Otherwise the reason depends on
    /// whether the plan knows the database name.
    /// </summary>
    public string? MotivoNoBorrar
        => Plan.PuedeBorrarDatos || Plan.SoloEntrada ? null
           : Plan.Base is null
               ? "No se puede borrar la base desde aquí: esta instalación no tiene instalacion.json con los datos de SQL Server. Se conserva tal cual."
               : $"No se puede borrar la base desde aquí: falta la llave maestra de este servidor para leer la contraseña de SQL Server. La base {Plan.Base} se conserva.";

    public bool BorrarDatos
    {
        get => _e.BorrarDatos;
        set
        {
            if (_e.BorrarDatos == value) return;
            _e.BorrarDatos = value && Plan.PuedeBorrarDatos;
            Cambio(nameof(BorrarDatos));
            Avisar(nameof(SeConserva));
        }
    }

    public string? CarpetaRespaldo
    {
        get => _e.CarpetaRespaldo;
        set
        {
            if (_e.CarpetaRespaldo == value) return;
            _e.CarpetaRespaldo = value;
            Cambio(nameof(CarpetaRespaldo));
        }
    }

    public Comando ExaminarComando { get; }

    /// <summary>
    /// Bytes to megabytes with one decimal in the current culture: 5,242,880 bytes gives 5.0 MB.
    /// </summary>
    public string TamanoAlmacen => $"{Plan.BytesAlmacen / 1024.0 / 1024.0:N1} MB";

    public string TextoSeBorra
        => $"Se respalda y después se borra: la base {Plan.Base} y tus XML (carpeta almacen, {TamanoAlmacen}).";

    public IReadOnlyList<string> SeQuita
    {
        get
        {
            // When only the Installed apps entry remains, that entry is the single thing removed.
            if (Plan.SoloEntrada)
                return [$"La entrada de Control Agent ({Plan.Sitio}) en Aplicaciones instaladas"];

            var lista = new List<string>
            {
                $"El sitio {Plan.Sitio} de IIS y su app pool",
                "Los archivos del programa",
            };
            // The firewall rule, updater service and shared desktop items are listed only when the
            // plan has each of them.
            if (Plan.Puerto is { } puerto) lista.Add($"La regla del firewall del puerto {puerto}");
            if (Plan.Actualizador is not null) lista.Add("El servicio de actualización");
            if (Plan.UltimaInstalacion) lista.Add("El navegador del portal SAT, el ícono y los accesos directos");
            return lista;
        }
    }

    public bool MostrarConserva => !Plan.SoloEntrada;

    public IReadOnlyList<string> SeConserva
    {
        get
        {
            if (Plan.SoloEntrada) return [];
            // With deletion on, the only thing kept is the backup; the database, XML and key
            // appear in it instead.
            if (BorrarDatos)
                return ["Un respaldo de la base, del almacén y de la llave maestra en la carpeta que elijas"];

            var lista = new List<string>();
            if (Plan.Base is not null) lista.Add($"La base de datos {Plan.Base}");
            lista.Add($"Tus XML y documentos (carpeta almacen, {TamanoAlmacen})");
            lista.Add("La llave maestra");
            return lista;
        }
    }

    public override IEnumerable<string> LineasRegistro()
    {
        // A missing backup folder is logged as "(ninguno)".
        yield return $"Desinstalar {Plan.Sitio}: borrar datos = {BorrarDatos}, respaldo en {CarpetaRespaldo ?? "(ninguno)"}.";
    }
}
