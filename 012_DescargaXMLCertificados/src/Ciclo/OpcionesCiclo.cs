/*
 * Per-run options: IIS site name, HTTP port and a diagnostic-only flag that defaults to false.
 */
namespace DescargaXML.Certificados.Ciclo;

public sealed record OpcionesCiclo(
    string Sitio,
    int PuertoHttp,
    bool SoloDiagnostico = false);
