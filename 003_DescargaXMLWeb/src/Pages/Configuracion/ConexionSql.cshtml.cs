using System.ComponentModel.DataAnnotations;
using DescargaXML.Core.Instalacion;
using DescargaXML.Core.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace DescargaXML.Web.Pages.Configuracion;

/// <summary>Cambio del usuario y la contraseña con los que se conecta a SQL Server.</summary>
/// <remarks>Solo administrador, y solo donde existe la configuración de la instalación.
/// El usuario y la contraseña se cambian juntos.</remarks>
[Authorize(Policy = "SoloAdministrador")]
public class ConexionSqlModel(
    UbicacionInstalacion ubicacion,
    ISecretProtector protector,
    ISondaConexionSql sonda,
    IReiniciadorApp reiniciador) : PageModel
{
    /// <summary>Servidor guardado, solo para mostrarlo.</summary>
    public string Servidor { get; private set; } = string.Empty;

    /// <summary>Base guardada, solo para mostrarla.</summary>
    public string Base { get; private set; } = string.Empty;

    /// <summary>True tras aceptar el cambio: la ventana avisa y el equipo se reinicia.</summary>
    public bool Reiniciando { get; private set; }

    /// <summary>Usuario de inicio de sesión en SQL Server.</summary>
    [BindProperty]
    [Required(ErrorMessage = "Escribe el usuario de SQL Server.")]
    public string Usuario { get; set; }

    /// <summary>Contraseña nueva, siempre en blanco a la entrada.</summary>
    [BindProperty]
    [Required(ErrorMessage = "Escribe la contraseña.")]
    [DataType(DataType.Password)]
    public string Password { get; set; }

    /// <summary>Repetición de la contraseña para cazar errores de dedo.</summary>
    [BindProperty]
    [DataType(DataType.Password)]
    public string? Confirmacion { get; set; }

    /// <summary>
    /// Without the installation's configuration there is nothing to edit, so the page does not
    /// exist.
    /// </summary>
    public IActionResult OnGet()
    {
        if (!ubicacion.Existe) return NotFound();
        var config = Cargar();
        // Only the user name is prefilled. The password fields always start blank.
        Usuario = config.Sql.Usuario;
        return Page();
    }

    public async Task<IActionResult> OnPostAsync(CancellationToken ct)
    {
        if (!ubicacion.Existe) return NotFound();
        // Loaded on post too, so Servidor and Base still show when the page is rendered again with
        // errors.
        var config = Cargar();

        // Confirmacion is not Required, so a blank confirmation is caught here as a mismatch. Its
        // error is added before IsValid so all errors show at once.
        if (Password != Confirmacion)
            ModelState.AddModelError(nameof(Confirmacion), "La contraseña y su confirmación no coinciden.");

        if (!ModelState.IsValid) return Page();

        // Se prueba la combinación completa contra el servidor antes de guardar nada:
        // un usuario mal escrito no puede tirar abajo la sesión de todos.
        var nueva = config.ConCredenciales(Usuario.Trim(), Password, protector);
        // The probe returns an error text, or null when the connection works.
        if (await sonda.ProbarAsync(nueva.ArmarConexiones(protector), ct) is { } fallo)
        {
            ModelState.AddModelError(string.Empty, fallo);
            return Page();
        }

        // Written only after a successful probe. Reiniciando makes the page show the restart
        // notice.
        nueva.Guardar(ubicacion.Ruta);
        Reiniciando = true;
        // El reinicio queda programado y la página se devuelve al navegador.
        reiniciador.Programar();
        return Page();
    }

    private ConfiguracionInstalacion Cargar()
    {
        var config = ConfiguracionInstalacion.Leer(ubicacion.Ruta);
        Servidor = config.Sql.Servidor;
        Base = config.Sql.Base;
        return config;
    }
}
