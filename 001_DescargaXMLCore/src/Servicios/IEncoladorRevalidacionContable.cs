namespace DescargaXML.Core.Servicios;

/// <summary>Encola la revalidación contable de una empresa.</summary>
public interface IEncoladorRevalidacionContable
{
    void Encolar(int revalidacionId);
}
