namespace DescargaXML.Core.Seguridad;

/// <summary>
/// Datos leídos de una e.firma: vigencia en UTC y en hora de México, días
/// restantes, RFC del titular y, en personas morales, RFC y CURP del representante.
/// </summary>
public sealed record DatosEfirmaLeidos(
    DateTime DesdeUtc,
    DateTime HastaUtc,
    DateTime DesdeMexico,
    DateTime HastaMexico,
    int DiasRestantes,
    string Rfc,
    bool EsPersonaMoral,
    string RfcRepresentante,
    string CurpRepresentante);
