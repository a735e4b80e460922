/*
 * Holds the fields of a license as a positional record, with a module list that its init setter
 * turns from null into an empty array, an exact ordinal module lookup, and hand-written equality
 * and hashing so that two instances compare their module lists element by element instead of by
 * reference.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelterio.Licencias.Cliente.Contrato;

/// <summary>
/// Datos firmados de una licencia.
/// </summary>
public sealed record DatosLicencia(
    Guid LicenciaId,
    string Cliente,
    string RfcCliente,
    string Huella,
    DateTimeOffset VenceEl,
    DateTimeOffset ValidaHasta,
    int LimiteEmpresas,
    int DiasGracia,
    DateTimeOffset EmitidaEl,
    bool Permanente = false)
{
    /// <summary>
    /// Vigencia permanente expresada como vencimiento en 9999-12-30, en UTC.
    /// </summary>
    public static readonly DateTimeOffset VencimientoPermanente = new(9999, 12, 30, 23, 59, 59, TimeSpan.Zero);

    // Sin módulos en la licencia, la lista queda vacía.
    private IReadOnlyList<string> _modulos = Array.Empty<string>();

    /// <summary>Módulos contratados; vacío si la licencia no los trae.</summary>
    public IReadOnlyList<string> Modulos { get => _modulos; init => _modulos = value ?? Array.Empty<string>(); }

    /// <summary>Comparación ordinal exacta.</summary>
    public bool TieneModulo(string clave) => _modulos.Contains(clave, StringComparer.Ordinal);

    /// <summary>
    /// Two licenses with the same modules in the same order are equal even when the lists are
    /// different instances; order counts, so A,B and B,A differ.
    /// </summary>
    public bool Equals(DatosLicencia? otro)
        => otro is not null
           && LicenciaId == otro.LicenciaId
           && Cliente == otro.Cliente
           && RfcCliente == otro.RfcCliente
           && Huella == otro.Huella
           && VenceEl == otro.VenceEl
           && ValidaHasta == otro.ValidaHasta
           && LimiteEmpresas == otro.LimiteEmpresas
           && DiasGracia == otro.DiasGracia
           && EmitidaEl == otro.EmitidaEl
           && Permanente == otro.Permanente
           && _modulos.SequenceEqual(otro._modulos, StringComparer.Ordinal);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(LicenciaId);
        hash.Add(Cliente);
        hash.Add(RfcCliente);
        hash.Add(Huella);
        hash.Add(VenceEl);
        hash.Add(ValidaHasta);
        hash.Add(LimiteEmpresas);
        hash.Add(DiasGracia);
        hash.Add(EmitidaEl);
        hash.Add(Permanente);
        // Modules are hashed in list order with the ordinal comparer, matching SequenceEqual in
        // Equals, so equal records always give equal hashes.
        foreach (var modulo in _modulos)
            hash.Add(modulo, StringComparer.Ordinal);
        return hash.ToHashCode();
    }
}
