/*
 * Turns command-line arguments into an ArgumentosAplicador with a plan path, a data root and a
 * resume flag. Parsing stops at the first unknown or value-less token. Both --plan and --datos are
 * required, and when a flag repeats, its last value wins.
 */
using System.Collections.Generic;

namespace Pelterio.Actualizaciones.Aplicador;

public sealed record ArgumentosAplicador(string Plan, string RaizDatos, bool Reanudar)
{
    public const string Uso = "Uso: Aplicador --plan <plan.json> --datos <carpeta de datos> [--reanudar]";

    public static bool TryParse(IReadOnlyList<string> args, out ArgumentosAplicador? argumentos, out string? error)
    {
        string? plan = null;
        string? raizDatos = null;
        var reanudar = false;
        argumentos = null;
        error = null;

        for (var i = 0; i < args.Count; i++)
        {
            switch (args[i])
            {
                // The when guard sends a trailing flag with no value to default. For example,
                // ["--datos","d","--plan"] fails with "Argumento no válido o sin valor: --plan.".
                case "--plan" when i + 1 < args.Count:
                    plan = args[++i];
                    break;
                case "--datos" when i + 1 < args.Count:
                    raizDatos = args[++i];
                    break;
                case "--reanudar":
                    reanudar = true;
                    break;
                default:
                    error = "Argumento no válido o sin valor: " + args[i] + ".";
                    return false;
            }
        }

        // An empty or whitespace-only value counts as missing.
        if (string.IsNullOrWhiteSpace(plan))
        {
            error = "Falta --plan.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(raizDatos))
        {
            error = "Falta --datos.";
            return false;
        }

        argumentos = new ArgumentosAplicador(plan, raizDatos, reanudar);
        return true;
    }
}
