using System;
using System.Collections.Generic;
using System.Linq;

namespace DescargaXML.Core.Servicios;

/// <summary>Una empresa de DALRIREN ya preparada para mostrarse y elegirse.</summary>
public sealed record OpcionEmpresaDalriren(string Guid, string Nombre, string Rfc, bool YaRegistrada)
{
    /// <summary>
    /// The Guid is part of the label because Nombre and Rfc can repeat across DALRIREN databases, so
    /// only the Guid tells two options apart.
    /// </summary>
    public string Etiqueta => $"{Nombre} — {Rfc} — {Guid}" + (YaRegistrada ? " (ya registrada)" : "");
}

/// <summary>
/// Une las empresas disponibles en DALRIREN con las ya registradas. En la misma empresa DALRIREN el <b>RFC se
/// repite en varias bases</b> (la empresa se conserva al cambiar de base), así que registrar por RFC
/// duplicaba la misma empresa; además no permitía elegir. Identificamos por <b>GUID</b> —único por
/// empresa— y marcamos cuáles ya están registradas para no volver a dar de alta la misma.
/// </summary>
public static class SelectorEmpresasDalriren
{
    public static IReadOnlyList<OpcionEmpresaDalriren> Construir(
        IEnumerable<EmpresaDalriren> empresasDalriren, IEnumerable<string> guidsYaRegistrados)
    {
        // Case-insensitive, so a Guid stored with different letter case still counts as
        // registered.
        var usados = new HashSet<string>(guidsYaRegistrados, StringComparer.OrdinalIgnoreCase);
        // Nothing is filtered out. Registered companies stay in the list, flagged, in the same
        // order.
        return empresasDalriren
            .Select(e => new OpcionEmpresaDalriren(e.Guid, e.Nombre, e.Rfc, usados.Contains(e.Guid)))
            .ToList();
    }
}
