using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Datos;

/// <summary>Reconoce los fallos habituales de la base.</summary>
public static class ErroresBase
{
    // Longitud máxima de los mensajes que se guardan.
    private const int MaxMensaje = 4000;

    /// <summary>¿El guardado chocó con un índice único (RFC, UUID, EFOS, etc.)?</summary>
    public static bool EsIndiceUnico(DbUpdateException ex)
    {
        // EF wraps the provider error in DbUpdateException, so the whole inner chain is checked.
        // 2601 and 2627 are SQL Server's duplicate-key errors for unique indexes and constraints.
        // SQLite is matched by type name and message, so no SQLite package reference is needed.
        for (Exception? e = ex; e != null; e = e.InnerException)
            if (e is SqlException { Number: 2601 or 2627 })               // SQL Server
                return true;
            else if (e.GetType().Name == "SqliteException"                // SQLite
                     && e.Message.Contains("UNIQUE", StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    /// <summary>Mensaje útil aunque EF lo envuelva como "Error while saving the entity changes".</summary>
    public static string Detalle(Exception ex)
    {
        // Messages run from outer to inner, e.g. "wrapper message | inner message".
        List<string> partes = [];
        for (Exception? e = ex; e != null; e = e.InnerException)
            partes.Add(e.Message.ReplaceLineEndings(" ").Trim());
        return Recortar(string.Join(" | ", partes));
    }

    /// <summary>Acota un texto al tamaño máximo de los campos de base (4000).</summary>
    public static string Recortar(string texto, int max = MaxMensaje)
        => texto.Length <= max ? texto : texto[..max];
}
