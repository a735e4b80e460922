using System.Security.Cryptography.X509Certificates;

namespace DescargaXML.Core.Certificados;

/// <summary>Deja el certificado del modo manual como un PFX listo para importarse.</summary>
public static class CertificadoManual
{
    /// <summary>
    /// Vuelve a validar lo subido (pudo vencer desde que se subió) y da el PFX con su contraseña.
    /// Si ya no es válido lanza <see cref="InvalidOperationException"/> con el motivo.
    /// </summary>
    public static (byte[] Pfx, string Contrasena, ResultadoValidacionCertificado Resultado) Preparar(
        PayloadCertificadoManual payload, DateTime ahora)
    {
        if (payload.Pfx is { Length: > 0 } pfx)
        {
            var resultado = ValidadorCertificado.ValidarPfx(pfx, payload.Contrasena, payload.Dominio, ahora);
            Exigir(resultado);
            return (pfx, payload.Contrasena ?? "", resultado);
        }

        if (string.IsNullOrWhiteSpace(payload.CertificadoPem) || string.IsNullOrWhiteSpace(payload.LlavePem))
            throw new InvalidOperationException("El certificado guardado no trae el PFX ni el certificado con su llave. Vuelve a subirlo.");

        var resultadoPem = ValidadorCertificado.ValidarPem(
            payload.CertificadoPem, payload.LlavePem, payload.CadenaPem, payload.Dominio, ahora);
        Exigir(resultadoPem);
        var contrasena = Guid.NewGuid().ToString("N");
        return (ConvertirPemAPfx(payload.CertificadoPem, payload.LlavePem, payload.CadenaPem, contrasena), contrasena, resultadoPem);
    }

    /// <summary>El certificado con su llave y la cadena intermedia, en un PFX con la contraseña dada.</summary>
    public static byte[] ConvertirPemAPfx(string certificadoPem, string llavePem, string? cadenaPem, string contrasena)
    {
        using var certificado = X509Certificate2.CreateFromPem(certificadoPem, llavePem);
        var coleccion = new X509Certificate2Collection(certificado);
        if (!string.IsNullOrWhiteSpace(cadenaPem))
            coleccion.ImportFromPem(cadenaPem);
        try
        {
            return coleccion.Export(X509ContentType.Pkcs12, contrasena)
                ?? throw new InvalidOperationException("No se pudo armar el PFX del certificado.");
        }
        finally
        {
            foreach (var intermedio in coleccion.Where(c => !ReferenceEquals(c, certificado)))
                intermedio.Dispose();
        }
    }

    private static void Exigir(ResultadoValidacionCertificado resultado)
    {
        if (!resultado.Valido)
            throw new InvalidOperationException(resultado.Error ?? "El certificado no es válido.");
    }
}
