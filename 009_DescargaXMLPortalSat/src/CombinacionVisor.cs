using DescargaXML.Core.Dominio;

namespace DescargaXML.PortalSat;

/// <summary>Una consulta del visor de facturas: ejercicio, sentido y tipo.</summary>
internal sealed record CombinacionVisor(int Ejercicio, SentidoVisor Sentido, string Tipo)
{
    /// <summary>"E" para emitidas, "R" para recibidas.</summary>
    public string LetraSentido => Sentido == SentidoVisor.Emitidas ? "E" : "R";

    /// <summary>Texto legible: "2026 emitidas tipo 3".</summary>
    public string Descripcion => $"{Ejercicio} {(Sentido == SentidoVisor.Emitidas ? "emitidas" : "recibidas")} tipo {Tipo}";
}
