using System.Linq.Expressions;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Pendientes;
using DescargaXML.Core.Security;
using DescargaXML.Core.Seguridad;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Servicios;

/// <summary>
/// Alta y edición de empresas con su e.firma (FielRequestor): si vienen .cer/.key se valida la
/// vigencia del certificado y que la llave corresponda al certificado antes de guardar.
/// </summary>
/// <param name="db">Contexto de datos.</param>
/// <param name="protector">Cifra la contraseña de la llave.</param>
/// <param name="avisoPendientes">Aviso al admin de que esa empresa hay un pendiente nuevo.
/// Opcional (nulo en pruebas sin la capa de servidor).</param>
/// <param name="licencia">Estado de licencia; al alta de una empresa nueva verifica que no se
/// pase del tope de <c>LIMITE_EMPRESAS</c>. Opcional.</param>
/// <param name="lectorDalriren">Cliente de la API directorio del ADD; con el GUID que escribe la
/// Mesa, verifica que sea de la empresa (mismo RFC). Opcional.</param>
public sealed class ServicioEmpresas(
    AppDbContext db,
    ISecretProtector protector,
    IAvisoPendientes? avisoPendientes = null,
    Licencias.IEstadoLicencia? licencia = null,
    TimeProvider? reloj = null,
    ILectorEmpresasDalriren? lectorDalriren = null)
{
    private readonly AppDbContext _db = db;
    private readonly ISecretProtector _protector = protector;
    private readonly IAvisoPendientes? _avisoPendientes = avisoPendientes;
    private readonly Licencias.IEstadoLicencia? _licencia = licencia;
    private readonly TimeProvider _reloj = reloj ?? TimeProvider.System;
    private readonly ILectorEmpresasDalriren? _lectorDalriren = lectorDalriren;

    /// <summary>
    /// Verifica que el ADD elegido sea de la empresa: pregunta <c>GetByGuid</c> en el directorio
    /// del ADD y compara el RFC contra el de la empresa (así no se asocia el GUID de otra por
    /// error al capturarlo).
    /// </summary>
    private async Task ValidarRfcDelAddAsync(string guid, string rfcEmpresa, CancellationToken ct)
    {
        // Without a directory reader a GUID cannot be checked, so it is rejected instead of being
        // saved unchecked.
        if (_lectorDalriren is null)
        {
            throw new InvalidOperationException("No se pudo verificar el RFC del ADD; intenta de nuevo.");
        }

        var consultada = await _lectorDalriren.BuscarAsync(guid, ct);
        if (consultada is null)
        {
            throw new InvalidOperationException("No encontré esa empresa en el directorio del ADD.");
        }

        // Spaces are removed and letters uppercased so that "abc 123" compares equal to "ABC123".
        // rfcEmpresa arrives already trimmed and uppercased from GuardarAsync.
        var rfc = consultada.Rfc?.Replace(" ", string.Empty).Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(rfc))
        {
            throw new InvalidOperationException("El ADD elegido no trae RFC; no se puede verificar que sea de esta empresa.");
        }

        if (rfc != rfcEmpresa)
        {
            throw new InvalidOperationException(
                $"El ADD elegido es del RFC {rfc} y la empresa es {rfcEmpresa}.");
        }
    }

    /// <summary>
    /// En el alta de una empresa nueva, no deja pasar el tope de <c>LIMITE_EMPRESAS</c> de la
    /// licencia de la base. Las empresas ya dadas de baja (inactivas) no cuentan, ni la empresa
    /// con el id indicado.
    /// </summary>
    private async Task ValidarLimiteLicenciaAsync(int? id, CancellationToken ct)
    {
        if (_licencia is null)
        {
            return;
        }

        // With no licence data there is no limit to enforce.
        var datos = (await _licencia.ObtenerEstadoAsync(ct)).Datos;
        if (datos is null)
        {
            return;
        }

        // With no id the filter excludes Id 0, so every active company counts; with an id, that
        // company is left out. The +1 is the company being saved: with a limit of 3 and 3 active
        // companies, 4 > 3 throws, while 2 active companies pass.
        var activas = await _db.Empresas.CountAsync(e => e.Activa && e.Id != (id ?? 0), ct);
        if (activas + 1 > datos.LimiteEmpresas)
        {
            throw new InvalidOperationException(
                $"Llegaste al límite de {datos.LimiteEmpresas} {(datos.LimiteEmpresas == 1 ? "empresa" : "empresas")} de tu licencia.");
        }
    }

    /// <summary>
    /// Si el alta trae alguna parte de la e.firma, debe traer los tres: .cer, .key y contraseña.
    /// </summary>
    private static void ValidarAltaEfirma(DatosEmpresa datos)
    {
        // Any part without the other two throws. For example, a .cer and .key with no password
        // throws, and nothing at all passes.
        var alguna = datos.Cer is { Length: > 0 } || datos.Key is { Length: > 0 }
            || !string.IsNullOrEmpty(datos.PasswordLlave);
        var todos = datos.Cer is { Length: > 0 } && datos.Key is { Length: > 0 }
            && !string.IsNullOrEmpty(datos.PasswordLlave);
        if (alguna && !todos)
        {
            throw new ArgumentException("Para guardar la e.firma sube el .cer, el .key y su contraseña.");
        }
    }

    /// <summary>
    /// Valida la e.firma nueva o la que ya se tenía: RFC, vigencia del certificado y maridaje de
    /// la llave. Si la llave o la contraseña no vienen en la edición, valida contra lo guardado
    /// (así el maridaje también se verifica al soltar el <c>.cer</c> nuevo contra la llave de antes).
    /// </summary>
    private void ValidarEfirma(DatosEmpresa datos, Empresa empresa, string rfcNuevo)
    {
        bool traeCer = datos.Cer is { Length: > 0 };
        bool traeKey = datos.Key is { Length: > 0 };
        bool tienePassword = !string.IsNullOrEmpty(datos.PasswordLlave);
        // A missing .cer or .key falls back to the stored one, so a new certificate can be checked
        // against the key already saved.
        var cer = traeCer ? datos.Cer : empresa.CertificadoCer;
        var key = traeKey ? datos.Key : empresa.LlavePrivadaKey;
        var password = tienePassword
            ? datos.PasswordLlave
            : empresa.PasswordLlaveCifrada is null
                ? null
                : _protector.Unprotect(empresa.PasswordLlaveCifrada);

        // Ordinal comparison: rfcNuevo is already uppercased, so a stored RFC differing only in
        // case counts as a change.
        var rfcCambio = !string.Equals(empresa.Rfc, rfcNuevo, StringComparison.Ordinal);
        // A stored certificate is checked again only when the RFC changed. A new certificate is
        // always checked.
        if (cer is { Length: > 0 } content
            && (traeCer || (rfcCambio && empresa.CertificadoCer is { Length: > 0 })))
        {
            // El cer ya guardado sólo se vuelve a revisar cuando cambió el RFC.
            var rfcDelCert = ValidadorEfirma.ExtraerRfc(content);
            if (rfcDelCert != rfcNuevo)
            {
                throw new ArgumentException(
                    $"La e.firma pertenece a {rfcDelCert}, no a {rfcNuevo}.");
            }
        }

        if (traeCer)
        {
            // Validity is measured with the injected clock, so a fixed TimeProvider controls it.
            ValidadorEfirma.ValidarCertificado(datos.Cer!, _reloj.GetUtcNow().UtcDateTime);
        }

        // The key match runs only when something new arrived and a certificate, key and password
        // are all available. Any of the three may come from what is already stored.
        if ((traeCer || traeKey || tienePassword)
            && cer is { Length: > 0 }
            && key is { Length: > 0 }
            && !string.IsNullOrEmpty(password))
        {
            ValidadorEfirma.ValidarLlave(cer, key, password);
        }
    }

    /// <summary>
    /// Alta o edición de empresa.
    /// </summary>
    public async Task<ResultadoGuardarEmpresa> GuardarAsync(DatosEmpresa datos, CancellationToken ct)
    {
        if (datos is null)
        {
            throw new ArgumentNullException(nameof(datos));
        }

        // A null RFC becomes empty and is rejected below.
        var rfc = (datos.Rfc ?? string.Empty).Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(rfc))
        {
            throw new ArgumentException("El RFC es obligatorio.");
        }

        Empresa empresa;
        if (datos.Id is null)
        {
            ValidarAltaEfirma(datos);
            await ValidarLimiteLicenciaAsync(null, ct);
            // A blank Empresa has no stored certificate, so only uploaded files are checked.
            ValidarEfirma(datos, new Empresa { Rfc = rfc }, rfc);
            // El GUID del ADD, si se escribió, tiene que ser de esta misma empresa.
            if (!string.IsNullOrWhiteSpace(datos.GuidEmpresaDalriren))
            {
                await ValidarRfcDelAddAsync(datos.GuidEmpresaDalriren.Trim(), rfc, ct);
            }

            empresa = new Empresa
            {
                Activa = datos.Activa,
                CreadoUtc = _reloj.GetUtcNow().UtcDateTime,
            };
            _db.Empresas.Add(empresa);
        }
        else
        {
            empresa = await _db.Empresas.FirstOrDefaultAsync(e => e.Id == datos.Id, ct)
                ?? throw new InvalidOperationException("No se encontró la empresa a editar.");
            // In an edit the e.firma is validated when a .cer, .key or password arrives or the RFC changes.
            var cambioEfirma = datos.Cer is { Length: > 0 } || datos.Key is { Length: > 0 }
                || !string.IsNullOrEmpty(datos.PasswordLlave)
                || !string.Equals(empresa.Rfc, rfc, StringComparison.Ordinal);
            if (cambioEfirma)
            {
                ValidarEfirma(datos, empresa, rfc);
            }

            // El GUID sigue siendo el del ADD: se re-valida por si lo cambiaron por error.
            if (!string.IsNullOrWhiteSpace(datos.GuidEmpresaDalriren))
            {
                await ValidarRfcDelAddAsync(datos.GuidEmpresaDalriren.Trim(), rfc, ct);
            }
        }

        var guidNuevo = string.IsNullOrWhiteSpace(datos.GuidEmpresaDalriren) ? string.Empty : datos.GuidEmpresaDalriren.Trim();
        // Linked to the ADD by this save: it now has a GUID, and not the one it already had.
        var vinculadaAlAdd = guidNuevo.Length > 0
            && !string.Equals(empresa.GuidEmpresaDalriren, guidNuevo, StringComparison.OrdinalIgnoreCase);
        empresa.GuidEmpresaDalriren = guidNuevo;
        empresa.TipoDocumentoDalriren = datos.TipoDocumentoDalriren?.Trim() ?? string.Empty;
        empresa.ZonaFronteraNorte = datos.ZonaFronteraNorte;
        empresa.Rfc = rfc;
        empresa.RazonSocial = string.IsNullOrWhiteSpace(datos.RazonSocial)
            ? (string.IsNullOrWhiteSpace(empresa.RazonSocial) ? rfc : empresa.RazonSocial)
            : datos.RazonSocial!.Trim();
        // Applied on every save, so an edit can deactivate or reactivate the company.
        empresa.Activa = datos.Activa;

        // Each e.firma part is replaced only when it arrives non-empty.
        if (datos.Cer is { Length: > 0 } cer)
        {
            empresa.CertificadoCer = cer;
        }

        if (datos.Key is { Length: > 0 } key)
        {
            empresa.LlavePrivadaKey = key;
        }

        if (!string.IsNullOrEmpty(datos.PasswordLlave))
        {
            empresa.PasswordLlaveCifrada = _protector.Protect(datos.PasswordLlave!);
        }

        // For an edit with pending changes, zero rows written counts as a failure. For a new company it does not.
        var huboCambios = _db.ChangeTracker.HasChanges();
        if (await _db.SaveChangesAsync(ct) == 0 && datos.Id is not null && huboCambios)
        {
            throw new InvalidOperationException("La empresa no se pudo actualizar en la base; reintenta.");
        }

        // Id is read after saving, so a new company already holds its stored id.
        var id = empresa.Id;
        // Una empresa nueva se evalúa de una vez para que sus pendientes aparezcan.
        if (datos.Id is null)
        {
            _avisoPendientes?.Reevaluar([id], FuentePendientes.Todas);
        }

        return new ResultadoGuardarEmpresa(id, vinculadaAlAdd);
    }
}

/// <summary>
/// Datos de un equipo para el listado: id, nombre, su supervisor y sus miembros.
/// </summary>
/// <param name="Id">Id del equipo.</param>
/// <param name="Nombre">Nombre del equipo.</param>
/// <param name="SupervisorId">Id del supervisor del equipo.</param>
/// <param name="Supervisor">Nombre del supervisor.</param>
/// <param name="Miembros">Id y nombre de cada miembro del equipo.</param>
public sealed record EquipoListado(
    int Id,
    string Nombre,
    int SupervisorId,
    string Supervisor,
    IReadOnlyList<(int id, string nombre)> Miembros);
