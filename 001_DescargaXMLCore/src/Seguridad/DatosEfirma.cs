using System.Security.Cryptography.X509Certificates;
using DescargaXML.Core.PortalSat;

namespace DescargaXML.Core.Seguridad;

/// <summary>
/// Extrae del .cer de e.firma lo que se le muestra al operador para confirmar que es su certificado:
/// la vigencia (en hora de México, que es como la muestra el SAT) y los días que faltan para que venza.
/// </summary>
public static class DatosEfirma
{
    private const string OidRfc = "2.5.4.45";
    private const string OidSerialNumber = "2.5.4.5";

    public static DatosEfirmaLeidos Leer(byte[] cer, DateTime ahoraUtc)
    {
        // esFisica below depends only on the length of this RFC.
        string rfc = ValidadorEfirma.ExtraerRfc(cer);

        using X509Certificate2 certificado = X509CertificateLoader.LoadCertificate(cer);

        // NotBefore and NotAfter come in the machine's local time. Converting to UTC first makes
        // the Mexico dates independent of the server's time zone.
        DateTime desdeUtc = certificado.NotBefore.ToUniversalTime();
        DateTime hastaUtc = certificado.NotAfter.ToUniversalTime();

        // El día de vencimiento en hora de México (el SAT dice "válido hasta el día tal"),
        // para no adelantar un día respecto a su portal.
        DateTime desdeMexico = HoraMexico.DesdeUtc(desdeUtc);
        DateTime hastaMexico = HoraMexico.DesdeUtc(hastaUtc);

        DateOnly hoyEnMexico = DateOnly.FromDateTime(HoraMexico.DesdeUtc(ahoraUtc));
        // Counts whole calendar days in Mexico time. Expiry on the 15th at 23:00 with today the
        // 10th gives 5. It is 0 on the last valid day and negative once expired.
        int diasParaVencer = DateOnly.FromDateTime(hastaMexico).DayNumber - hoyEnMexico.DayNumber;

        // Con un RFC de 12 caracteres se leen del Subject las partes que van después de la "/";
        // si el atributo falta o no trae esa parte, el dato queda en null.
        bool esFisica = rfc.Length == 12;
        string? curp = null;
        string? serialNumber = null;
        if (esFisica)
        {
            curp = ParteDespuesDeBarra(AtributoSubject(certificado, OidRfc));
            serialNumber = ParteDespuesDeBarra(AtributoSubject(certificado, OidSerialNumber));
        }

        return new DatosEfirmaLeidos(
            desdeUtc,
            hastaUtc,
            desdeMexico,
            hastaMexico,
            diasParaVencer,
            rfc,
            esFisica,
            curp,
            serialNumber);
    }

    private static string? AtributoSubject(X509Certificate2 certificado, string oid)
    {
        // Returns the value of the first attribute with the given OID in this enumeration order,
        // or null if the Subject has none.
        foreach (var nombre in certificado.SubjectName.EnumerateRelativeDistinguishedNames(reversed: true))
        {
            if (nombre.GetSingleElementType().Value != oid)
                continue;
            return nombre.GetSingleElementValue();
        }

        return null;
    }

    // Devuelve lo que sigue a la primera "/" del valor, sin espacios; null si no hay barra o queda vacío.
    private static string? ParteDespuesDeBarra(string? valor)
    {
        if (valor is null)
            return null;

        int separador = valor.IndexOf('/');
        if (separador < 0)
            return null;

        var parte = valor[(separador + 1)..].Trim();
        return parte.Length == 0 ? null : parte;
    }
}
