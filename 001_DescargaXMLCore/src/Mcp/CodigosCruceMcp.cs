using System;
using System.Collections.Generic;
using System.Linq;
using DescargaXML.Core.Reportes;

namespace DescargaXML.Core.Mcp;

/// <summary>El vocabulario de la herramienta es minúsculas con guion bajo: <c>en_bd</c>,
/// <c>total_bd</c>, <c>solo_pac</c>. Cada nombre se escribe una sola vez y de él salen los dos
/// lados — el código para la respuesta y el nombre del enum para leer la petición.</summary>
public static class CodigosCruceMcp
{
    /// <summary>El código de un valor: su nombre del enum en minúsculas con guion bajo.</summary>
    public static string Codigo(Enum valor) => Snake(valor.ToString());

    /// <summary>El nombre del enum de un código: <c>per_ceptions</c> a <c>PerCeptions</c>.</summary>
    public static string NombreEnum(string codigo) => string.Concat(
        codigo.Split('_').Select(p => p.Length == 0 ? "" : $"{char.ToUpperInvariant(p[0])}{p[1..]}"));

    /// <summary>
    /// Each capital after the first gets an underscore and everything is lowercased:
    /// UuidDesconocidos becomes uuid_desconocidos, and consecutive capitals split one by one.
    /// </summary>
    internal static string Snake(string nombre) => string.Concat(nombre.Select((c, i) =>
        i > 0 && char.IsUpper(c) ? $"_{char.ToLowerInvariant(c)}" : $"{char.ToLowerInvariant(c)}"));

    /// <summary>Los valores posibles, unidos en una lista legible: <c>a, b o c</c>.</summary>
    internal static string Lista<T>() where T : struct, Enum
    {
        var codigos = Enum.GetValues<T>().Select(v => Codigo(v)).ToList();
        // Three codes a, b, c give "a, b o c"; codigos[^1] needs the enum to have at least one
        // value.
        return string.Join(", ", codigos.Slice(0, codigos.Count - 1)) + " o " + codigos[^1];
    }
}

/// <summary>La petición del MCP ya leída y acotada: los meses como texto, la sección tipada y el
/// resto tal como llega. <see cref="Crear"/> convierte los argumentos y explica el rechazo; los
/// límites (12 meses, 200 renglones) se comprueban aquí, para que un llamado a
/// través del MCP no se pueda salir de rango.</summary>
public sealed record PeticionCruceMcp(
    RangoCruce Rango, SeccionCruceMcp Seccion, string? Estado, string? Cuenta, string? Cursor, int Limite)
{
    public const int LimiteMaximo = 200;

    public string Desde => MesTexto(Rango.AnioDesde, Rango.MesDesde);
    public string Hasta => MesTexto(Rango.AnioHasta, Rango.MesHasta);

    /// <summary>
    /// Zero-padded so that 2026 and 3 give 2026-03, the same format the arguments are parsed with.
    /// </summary>
    private static string MesTexto(int anio, int mes) => $"{anio:D4}-{mes:D2}";

    /// <summary>Lee los argumentos venidos del agente. Vacío en el mes inicial o final significa el
    /// mes anterior a <paramref name="hoy"/>. El estado solo existe en dos secciones y la cuenta,
    /// solo en una: un filtro puesto en una sección equivocada se rechaza, no se ignora.</summary>
    public static bool Crear(string? desde, string? hasta, string? seccion, string? estado, string? cuenta,
        string? cursor, int? limite, DateTime hoy, out PeticionCruceMcp? peticion, out string error)
    {
        peticion = null;
        error = "";

        var (anioActual, mesActual) = (hoy.Year, hoy.Month);
        // Counting from day 1 of the current month gives the whole previous month: hoy 2026-01-15
        // gives 2025-12-01.
        var inicio = new DateTime(anioActual, mesActual, 1).AddMonths(-1);
        if (!string.IsNullOrWhiteSpace(desde) && !TryMes(desde, out inicio))
        { error = "El mes inicial debe tener formato aaaa-mm, por ejemplo 2026-03."; return false; }

        // With no final month the range is the start month alone, so a given start month with an
        // empty end asks for that single month.
        var fin = inicio;
        if (!string.IsNullOrWhiteSpace(hasta) && !TryMes(hasta, out fin))
        { error = "El mes final debe tener formato aaaa-mm, por ejemplo 2026-03."; return false; }

        if (inicio > fin)
        { error = "El mes inicial no puede ser posterior al final."; return false; }

        var rango = new RangoCruce(inicio.Year, inicio.Month, fin.Year, fin.Month);
        if (!rango.EsValido)
        { error = "El rango es de 1 a 12 meses completos."; return false; }

        // An empty sección means resumen, which still goes through the same lookup.
        var seccionTexto = Normalizar(seccion) ?? CodigosCruceMcp.Codigo(SeccionCruceMcp.Resumen);
        if (!TryEnum(seccionTexto, out var seccionTipada))
        { error = $"La sección debe ser {CodigosCruceMcp.Lista<SeccionCruceMcp>()}."; return false; }

        var estadoTexto = Normalizar(estado);
        if (estadoTexto is not null)
        {
            // Estado is checked only after the section is known, because its valid codes depend on
            // the section, and every other section rejects any estado.
            var valido = seccionTipada switch
            {
                SeccionCruceMcp.Cfdi => Valido<EstadoCruceCfdi>(estadoTexto),
                SeccionCruceMcp.UuidDesconocidos => Valido<EstadoUuidDesconocido>(estadoTexto),
                _ => false,
            };
            if (!valido)
            {
                error = seccionTipada switch
                {
                    SeccionCruceMcp.Cfdi => $"El estado de cfdi debe ser {CodigosCruceMcp.Lista<EstadoCruceCfdi>()}.",
                    SeccionCruceMcp.UuidDesconocidos => $"El estado de uuid_desconocidos debe ser {CodigosCruceMcp.Lista<EstadoUuidDesconocido>()}.",
                    _ => "El filtro estado solo aplica a las secciones cfdi y uuid_desconocidos.",
                };
                return false;
            }
        }

        // Cuenta is trimmed but keeps its case, unlike sección and estado.
        var cuentaTexto = string.IsNullOrWhiteSpace(cuenta) ? null : cuenta.Trim();
        if (cuentaTexto is not null)
        {
            if (seccionTipada != SeccionCruceMcp.Auxiliar)
            { error = "El filtro cuenta solo aplica a la sección auxiliar."; return false; }
            // A code whose normalized form is empty is rejected.
            if (FachadaCruceContableMcp.NormalizarCuenta(cuentaTexto).Length == 0)
            { error = "El código de cuenta no es válido."; return false; }
        }

        // Resumen has no rows to page, so any cursor there is rejected; for other sections it is
        // passed on trimmed and otherwise unchecked.
        var cursorTexto = string.IsNullOrWhiteSpace(cursor) ? null : cursor.Trim();
        if (seccionTipada == SeccionCruceMcp.Resumen && cursorTexto is not null)
        { error = "La sección resumen no tiene renglones, así que no lleva cursor."; return false; }

        // A missing límite means the 200-row maximum; 0 or 201 is rejected.
        var tope = limite ?? LimiteMaximo;
        if (tope is < 1 or > LimiteMaximo)
        { error = $"El límite debe ser de 1 a {LimiteMaximo} renglones."; return false; }

        peticion = new PeticionCruceMcp(rango, seccionTipada, estadoTexto, cuentaTexto, cursorTexto, tope);
        return true;
    }

    private static bool TryMes(string texto, out DateTime mes)
        => DateTime.TryParseExact(texto.Trim(), "yyyy-MM",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out mes);

    /// <summary>Busca la sección entre los valores del enum.
    /// <c>default</c> es un miembro real (<c>Resumen</c>), no un valor fuera de rango.</summary>
    private static bool TryEnum(string texto, out SeccionCruceMcp seccion)
    {
        var codigo = Normalizar(texto);
        // Casting to nullable makes FirstOrDefault return null on no match; otherwise a miss would
        // come back as default, which is the real member Resumen.
        SeccionCruceMcp? encontrada = Enum.GetValues<SeccionCruceMcp>().Cast<SeccionCruceMcp?>()
            .FirstOrDefault(s => CodigosCruceMcp.Codigo(s!.Value) == codigo);
        seccion = encontrada ?? default;
        return encontrada is not null;
    }

    private static bool Valido<T>(string codigo) where T : struct, Enum
        => Enum.GetValues<T>().Any(v => CodigosCruceMcp.Codigo(v) == codigo);

    private static string? Normalizar(string? texto)
        => string.IsNullOrWhiteSpace(texto) ? null : texto.Trim().ToLowerInvariant();
}

/// <summary>Una página de la sección que no cabe entera: los renglones, cuántos renglones tiene
/// el total y el cursor para pedir la siguiente.</summary>
public sealed record PaginaCruceMcp<T>(IReadOnlyList<T> Renglones, int Total, string? CursorSiguiente);

/// <summary>Los totales de un grupo de cuentas y un lado: cuántas cuentas, los saldos inicial y
/// final, los cargos y los abonos.</summary>
public sealed record TotalGrupoMcp(
    string Grupo, string Lado, int Cuentas, decimal SaldoInicial, decimal Cargos, decimal Abonos, decimal SaldoFinal);

/// <summary>Los CFDI de un sentido, por tipo y por estado: el conteo y el total en MXN.</summary>
public sealed record TotalCfdiMcp(
    string Sentido, string? Tipo, string? Estado, int Cfdi, decimal TotalMxn);
