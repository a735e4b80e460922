using System.Collections.Generic;

namespace DescargaXML.Certificados.Infraestructura;

/// <summary>
/// Todo lo que se le pregunta al sistema operativo o se le pide hacer
/// para administrar los certificados.
/// </summary>
public interface ISistemaCertificados
{
    /// <summary>Los certificados del almacén que corresponden al dominio.</summary>
    IReadOnlyList<CertificadoEnAlmacen> CertificadosDelAlmacen(string dominio);

    /// <summary>Importa el PFX en el almacén de la máquina.</summary>
    string ImportarPfx(byte[] pfx, string contrasena);

    /// <summary>Quita un certificado del almacén por su huella.</summary>
    void QuitarDelAlmacen(string huella);

    /// <summary>Lee la configuración de TS PLUS.</summary>
    LecturaTsPlus LeerTsPlus();

    /// <summary>La ruta física del sitio en IIS.</summary>
    string? RutaFisicaSitio(string sitio);

    /// <summary>Los bindings https de un sitio.</summary>
    IReadOnlyList<BindingHttps> BindingsHttps(string sitio);

    /// <summary>Los bindings http de un sitio.</summary>
    IReadOnlyList<BindingHttp> BindingsHttp(string sitio);

    /// <summary>Agrega al sitio el binding https para el puerto y el dominio.</summary>
    void AgregarBindingHttps(string sitio, int puerto, string dominio);

    /// <summary>Quita un binding https del sitio.</summary>
    void QuitarBindingHttps(string sitio, BindingHttps binding);

    /// <summary>Los puertos registrados en los sitios.</summary>
    IReadOnlyDictionary<int, string> PuertosDeSitios();

    /// <summary>Los puertos con un listener TCP activo.</summary>
    IReadOnlyList<int> PuertosEnEscucha();

    /// <summary>El PID que escucha el puerto, o nulo si nadie lo hace.</summary>
    int? PidEscuchando(int puerto);

    /// <summary>Qué proceso usa <c>puerto</c>.</summary>
    string? QuienUsaPuerto(int puerto);

    /// <summary>Los sitios con su ruta física.</summary>
    IReadOnlyList<(string Nombre, string? Ruta)> SitiosConRuta();

    /// <summary>La huella del certificado asociado en http.sys, o nulo si no
    /// hay ninguno.</summary>
    string? HuellaSslCert(string hostnamePort);

    /// <summary>Asocia el certificado en http.sys.</summary>
    void AsociarSslCert(string hostnamePort, string huella);

    /// <summary>Quita la asociación del certificado en http.sys.</summary>
    void QuitarSslCert(string hostnamePort);

    /// <summary>Abre el puerto TCP entrante en el firewall con la regla indicada.</summary>
    void AbrirFirewall(string regla, int puerto);

    /// <summary>Quita la regla de firewall.</summary>
    void QuitarFirewall(string regla);

    /// <summary>Ejecuta win-acme con los argumentos y devuelve el código de salida
    /// y la salida.</summary>
    (int Codigo, string Salida) EjecutarWinAcme(IReadOnlyList<string> argumentos);
}
