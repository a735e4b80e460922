using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DescargaXML.Core.Certificados;

namespace DescargaXML.Certificados.Infraestructura;

/// <summary>
/// Vínculo https del agente.
/// </summary>
/// <param name="Puerto">El puerto del vínculo.</param>
/// <param name="Dominio">El dominio del vínculo.</param>
public sealed record BindingHttps(int Puerto, string Dominio);

/// <summary>
/// Vínculo http del agente.
/// </summary>
/// <param name="Ip">La dirección del vínculo.</param>
/// <param name="Puerto">El puerto del vínculo.</param>
/// <param name="Host">El nombre de host del vínculo.</param>
public sealed record BindingHttp(string Ip, int Puerto, string Host);

/// <summary>
/// Un certificado del LocalMachine\My con lo que hace falta para decidir una emisión.
/// Es un dato, para poder reemplazar al almacén Win32 por un doble en pruebas sin
/// tocar reglas.
/// </summary>
/// <remarks>
/// NO incluye la llave privada. Esta lectura sirve para ELEGIR el certificado
/// (vigencia, huella, dominio).
///
/// <paramref name="Huella"/> va SIEMPRE sin espacios: que dos lecturas se comparen
/// byte a byte necesita una sola representación.
/// </remarks>
public sealed record CertificadoEnAlmacen(
    string Huella, string NombreAmistoso, DateTime InicioUtc, DateTime VenceUtc,
    bool TienePrivada, string Emisor, bool CubreDominio)
{
    /// <summary>Lee un certificado y calcula si cubre el dominio.</summary>
    public static CertificadoEnAlmacen Desde(X509Certificate2 cert, string dominio) => new(
        Huella: Normalizar(cert.Thumbprint),
        NombreAmistoso: cert.FriendlyName,
        InicioUtc: cert.NotBefore.ToUniversalTime(),
        VenceUtc: cert.NotAfter.ToUniversalTime(),
        TienePrivada: cert.HasPrivateKey,
        // El nombre simple del emisor: queda registrado para saber de qué CA salió.
        Emisor: cert.GetNameInfo(X509NameType.SimpleName, forIssuer: true),
        CubreDominio: ValidadorCertificado.CubreDominio(cert, dominio));

    /// <summary>
    /// Lo publica Control Agent: se reconoce por el <b>friendlyname</b>.
    /// </summary>
    public bool EsDeControlAgent => NombreAmistoso == "Control Agent";

    /// <summary>
    /// Vigencia en <b>UTC</b>: desde el inicio (incluido) hasta el vencimiento (excluido).
    /// </summary>
    public bool Vigente(DateTime ahoraUtc) => ahoraUtc >= InicioUtc && ahoraUtc < VenceUtc;

    /// <summary>Sin espacios y en mayúsculas: una sola forma de comparar huellas.</summary>
    public static string Normalizar(string huella) =>
        huella.Replace(" ", "").ToUpperInvariant();
}

/// <summary>
/// Un archivo de la carpeta de certificados.
/// </summary>
public abstract record ArchivoTsPlus(string Nombre);

/// <summary>Un archivo PKCS#12.</summary>
/// <param name="Datos">Los bytes del archivo, tal cual se leyeron.</param>
public sealed record PkcsTsPlus(string Nombre, byte[] Datos) : ArchivoTsPlus(Nombre);

/// <summary>
/// Un certificado <c>.crt</c> y su llave <c>.key</c> que hacen pareja.
/// </summary>
public sealed record ParPemTsPlus(string Nombre, byte[] Certificado, byte[] Llave)
    : ArchivoTsPlus(Nombre);

/// <summary>
/// Un archivo que el adaptador <b>no sabe usar</b>: un <c>.crt</c> sin su
/// <c>.key</c>, una llave huérfana, un <c>.pem</c> con otro nombre, una imagen.
/// </summary>
/// <param name="Motivo">Por qué no se pudo usar: nombra lo que falta.</param>
public sealed record ArchivoNoUsableTsPlus(string Nombre, string Motivo)
    : ArchivoTsPlus(Nombre);

/// <summary>
/// Lo que se leyó de la carpeta de certificados.
/// </summary>
/// <param name="Archivos">Reconocidos (PKCS#12, pares PEM) Y los no usables: lo
/// que no se pudo reconocer no se tira — se muestra.</param>
public sealed record LecturaTsPlus(string? Carpeta, IReadOnlyList<ArchivoTsPlus> Archivos);
