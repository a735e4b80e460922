/*
 * Immutable result of one registration step, gathering account rows, register rows, rejections and
 * warnings under a step name.
 */
using System;
using System.Collections.Generic;

namespace DescargaXML.Core.Contabilizacion
{
    /// <summary>
    /// The last four parameters are optional and default to null, or to false for Registrado.
    /// </summary>
    public sealed record ResultadoAltas(
        string Paso,
        IReadOnlyList<RenglonAltaCuenta> Cuentas,
        IReadOnlyList<RenglonAltaPadron> Padron,
        IReadOnlyList<RechazoAlta> Rechazos,
        IReadOnlyList<string> Avisos,
        string Token = null,
        DateTime? VenceUtc = null,
        string NombreArchivo = null,
        bool Registrado = false);
}
