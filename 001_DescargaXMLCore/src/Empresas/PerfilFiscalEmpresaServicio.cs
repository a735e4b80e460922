using System.Net.Mail;
using DescargaXML.Core.Datos;
using DescargaXML.Core.Dominio;
using DescargaXML.Core.Pendientes;
using DescargaXML.Core.PortalSat;
using DescargaXML.Core.Seguridad;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Empresas;

/// <summary>
/// Aplicación del agregado del perfil fiscal de una empresa.
///
/// Los datos que se anotan a mano —representante legal, fecha de constitución, escritura,
/// notaría, registros y contacto— se guardan con <see cref="GuardarAsync"/>.
///
/// La e.firma, el CSD y los registros patronales los reconoce el sistema a partir de lo que
/// ya tiene guardado, y <see cref="LeerAutomaticosAsync"/> los presenta al abrirse el formulario.
/// </summary>
public sealed class PerfilFiscalEmpresaServicio
{
    private readonly AppDbContext _db;
    private readonly CertificadosCsdEmpresa _csd;
    private readonly TimeProvider _reloj;

    public PerfilFiscalEmpresaServicio(AppDbContext db, TimeProvider reloj)
    {
        _db = db;
        // Built on the same context, so CSD lookups share this service's DbContext and its
        // lifetime.
        _csd = new CertificadosCsdEmpresa(db);
        _reloj = reloj;
    }

    /// <summary>
    /// Lo que el operador ha anotado sobre una empresa, o <c>null</c> si todavía no existe
    /// perfil. Sin seguimiento.
    /// </summary>
    public Task<PerfilFiscalEmpresa?> LeerManualAsync(int empresaId, CancellationToken ct) =>
        _db.PerfilesFiscalesEmpresa
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.EmpresaId == empresaId, ct);

    /// <summary>
    /// Checks every limit before touching the database, so bad input returns a failure without a
    /// query. Creates the profile if missing and overwrites every field, so a null or blank value
    /// clears what was stored.
    /// </summary>
    public async Task<ResultadoPerfilFiscal> GuardarAsync(
        int empresaId, DatosPerfilFiscal datos, CancellationToken ct)
    {
        // Todo texto se recorta, y una cadena vacía o de puros espacios cuenta como ausente.
        string? nombre = Limpio(datos.NombreRepresentante);
        string? escritura = Limpio(datos.NumeroEscritura);
        string? notaria = Limpio(datos.Notaria);
        string? registroEstatal = Limpio(datos.RegistroEstatal);
        string? infonavit = Limpio(datos.ClaveInfonavit);
        string? correo = Limpio(datos.CorreoContacto);
        string? telefono = Limpio(datos.TelefonoContacto);
        string? notas = Limpio(datos.Notas);

        // Limits apply after trimming, so surrounding spaces never count against them.
        if (Excede(nombre, 200) || Excede(notaria, 200))
        {
            return ResultadoPerfilFiscal.Falla(
                "El nombre del representante y la notaría admiten hasta 200 caracteres.");
        }

        if (Excede(escritura, 50) || Excede(registroEstatal, 50) || Excede(infonavit, 50))
        {
            return ResultadoPerfilFiscal.Falla(
                "La escritura, el registro estatal y la clave INFONAVIT admiten hasta 50 caracteres.");
        }

        if (Excede(telefono, 30))
        {
            return ResultadoPerfilFiscal.Falla("El teléfono admite hasta 30 caracteres.");
        }

        // Length over 200 is reported with the same invalid-email message, not a length message.
        if (correo is not null && (correo.Length > 200 || !CorreoValido(correo)))
        {
            return ResultadoPerfilFiscal.Falla("El correo de contacto no es válido.");
        }

        // Un perfil se cuelga del catálogo de empresas; antes de anotarle nada se exige
        // que la empresa realmente exista.
        if (!await _db.Empresas.AnyAsync(e => e.Id == empresaId, ct))
        {
            return ResultadoPerfilFiscal.Falla("La empresa no existe.");
        }

        // Tracked on purpose: the changes below reach the row only through this tracked entity.
        var perfil = await _db.PerfilesFiscalesEmpresa
            .FirstOrDefaultAsync(p => p.EmpresaId == empresaId, ct);
        if (perfil is null)
        {
            perfil = new PerfilFiscalEmpresa { EmpresaId = empresaId };
            _db.PerfilesFiscalesEmpresa.Add(perfil);
        }

        perfil.NombreRepresentante = nombre;
        // Only the day is stored; an input of 15:30 is saved as midnight of that day.
        perfil.FechaConstitucion = datos.FechaConstitucion?.Date;
        perfil.NumeroEscritura = escritura;
        perfil.Notaria = notaria;
        perfil.RegistroEstatal = registroEstatal;
        perfil.ClaveInfonavit = infonavit;
        perfil.CorreoContacto = correo;
        perfil.TelefonoContacto = telefono;
        perfil.Notas = notas;
        // Stamped on every save, even when no field changed.
        perfil.ActualizadoUtc = _reloj.GetUtcNow().UtcDateTime;

        await _db.SaveChangesAsync(ct);
        return ResultadoPerfilFiscal.Ok();
    }

    /// <summary>
    /// Los registros patronales que el RFC ha usado al emitir sus recibos de nómina,
    /// del más reciente al más antiguo.
    ///
    /// Solo cuentan los recibos no cancelados que este RFC emitió. «Más reciente» es la
    /// FechaPago del complemento o, en su ausencia, la fecha del comprobante.
    /// </summary>
    public async Task<IReadOnlyList<RegistroPatronalEmpresa>> RegistrosPatronalesAsync(
        int empresaId, string rfc, CancellationToken ct)
    {
        // Vacíos aparte, en el servidor: el complemento no siempre trae el atributo.
        var filas = await _db.Cfdis.AsNoTracking()
            .Where(c => c.EmpresaId == empresaId
                     && c.RfcEmisor == rfc
                     && c.TipoComprobante == "N"
                     && !c.EsCancelado
                     && c.RegistroPatronal != null
                     && c.RegistroPatronal != "")
            .GroupBy(c => c.RegistroPatronal!)
            .Select(g => new
            {
                Registro = g.Key,
                Ultimo = g.Max(c => c.FechaPago ?? c.Fecha),
            })
            .ToListAsync(ct);

        // Sorted after loading, so the tie-break uses ordinal order whatever the database
        // collation. Two registers whose last receipt shares a date always come out by code,
        // keeping the list repeatable.
        return filas
            .OrderByDescending(f => f.Ultimo)
            .ThenBy(f => f.Registro, StringComparer.Ordinal)   // desempate estable
            .Select(f => new RegistroPatronalEmpresa(f.Registro, f.Ultimo))
            .ToList();
    }

    /// <summary>
    /// Lo que el sistema puede afirmar por sí solo del perfil de una empresa: qué e.firma
    /// lleva guardada, qué CSD tiene y, por registro patronal, el último recibo que se
    /// emitió con él.
    ///
    /// Todo es de solo lectura. Un certificado que no se puede leer simplemente queda
    /// fuera; solo una empresa inexistente produce una excepción.
    /// </summary>
    public async Task<DatosAutomaticosPerfil> LeerAutomaticosAsync(int empresaId, CancellationToken ct)
    {
        var empresa = await _db.Empresas.AsNoTracking().FirstOrDefaultAsync(e => e.Id == empresaId, ct)
            ?? throw new InvalidOperationException("La empresa no existe.");

        // One instant serves both the e.firma read and the CSD day, so they cannot disagree across
        // midnight.
        var ahora = _reloj.GetUtcNow().UtcDateTime;

        // ---- e.firma: datos del .cer guardado ----
        DatosEfirmaLeidos? efirma = null;
        // A null or empty .cer is skipped, leaving efirma null.
        if (empresa.CertificadoCer is { Length: > 0 })
        {
            try
            {
                efirma = DatosEfirma.Leer(empresa.CertificadoCer, ahora);
            }
            catch (Exception ex) when (ex is ArgumentException or System.Security.Cryptography.CryptographicException)
            {
                // Un .cer ilegible solo quita información que ofrecer.
            }
        }

        // ---- CSD: se consultan con la fecha de hoy en horario de México ----
        var hoy = DateOnly.FromDateTime(HoraMexico.DesdeUtc(ahora));
        var csd = await _csd.ObtenerAsync(empresa.Id, empresa.Rfc, hoy, ct);

        var registros = await RegistrosPatronalesAsync(empresa.Id, empresa.Rfc, ct);

        return new DatosAutomaticosPerfil(efirma, csd, registros);
    }

    /// <summary>
    /// Texto recortado; un valor de puros espacios —o sin nada— se guarda como ausente.
    /// </summary>
    private static string? Limpio(string? texto) =>
        string.IsNullOrWhiteSpace(texto) ? null : texto.Trim();

    /// <summary>
    /// Null never exceeds; length counts UTF-16 characters, so some emoji count as two.
    /// </summary>
    private static bool Excede(string? texto, int maximo) => texto is not null && texto.Length > maximo;

    /// <summary>
    /// Un correo es válido si .NET lo analiza como dirección, la dirección analizada es
    /// el texto completo y su dominio lleva al menos un punto.
    /// </summary>
    private static bool CorreoValido(string correo)
    {
        try
        {
            var direccion = new MailAddress(correo);
            if (direccion.Address != correo)
            {
                return false;
            }

            var partes = correo.Split('@');
            return partes[^1].Contains('.');
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
