using System.Collections.Generic;
using DescargaXML.Core.Contabilizacion;

namespace DescargaXML.Core.Mcp
{
    /// <summary>
    /// Resultado de una resolución que provoca altas de contactos / países
    /// en DescargaXML. Adicionalmente al flujo general lleva el [Resultado]
    /// del motor de altas y el catálogo de nombres de cuentas contables
    /// para que el consumidor pueda mostrar los padres en castellano.
    /// </summary>
    /// <param name="Base"> Datos comunes a cualquier resolución interactiva. </param>
    /// <param name="Mensaje"> Resumen textual de las tareas pendientes. </param>
    /// <param name="Resultado"> Resultado del motor de altas. </param>
    /// <param name="NombresCuentas"> Catálogo Código -&gt; Nombre del PGC. </param>
    public sealed record AltasMcp(
        ResolucionBaseMcp Base,
        string Mensaje,
        ResultadoAltas Resultado,
        IReadOnlyDictionary<string, string> NombresCuentas
    );
}
