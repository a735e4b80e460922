/*
 * Checks that the migration chain yields exactly the tables and columns of the EF Core relational
 * model, judged from SQL Server script text. It generates the full script from the migrator and
 * rebuilds a table-to-columns map by applying each CREATE TABLE, ADD, DROP COLUMN and DROP TABLE
 * in script order. It then compares that map with the design-time model. Finally it asks EF
 * whether the model has changes that no migration covers.
 */
using System.Text.RegularExpressions;
using DescargaXML.Core.Datos;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace DescargaXML.Tests.Core;

public class MigracionesTests
{
    [Fact]
    public void LaCadenaDeMigracionesCreaCadaTablaYColumnaDelModeloYNadaMas()
    {
        // Only script generation and model metadata from the SQL Server provider are used, so no
        // connection string is given.
        using var db = new AppDbContext(new DbContextOptionsBuilder<AppDbContext>().UseSqlServer().Options);
        var script = db.GetService<IMigrator>().GenerateScript();

        // Replays the script's table and column statements in order (drops inside EXEC('...') included).
        var esquema = new Dictionary<string, HashSet<string>>();
        // The four alternatives are a whole CREATE TABLE up to the closing parenthesis on its own
        // line, an ADD column, a DROP COLUMN, and a DROP TABLE at a line start. The optional
        // [dbo]. prefix lets both bare and schema-qualified ALTERs match. Singleline lets .*? span
        // the column lines, and Multiline lets ^ anchor DROP TABLE.
        var sentencias = new Regex(
            @"CREATE TABLE \[(?<ct>\w+)\] \((?<cols>.*?)\n\s*\);" +
            @"|ALTER TABLE (?:\[dbo\]\.)?\[(?<at>\w+)\] ADD \[(?<ac>\w+)\] " +
            @"|ALTER TABLE (?:\[dbo\]\.)?\[(?<dt>\w+)\] DROP COLUMN \[(?<dc>\w+)\]" +
            @"|^DROP TABLE \[(?<dtt>\w+)\]",
            RegexOptions.Singleline | RegexOptions.Multiline);
        foreach (Match m in sentencias.Matches(script))
        {
            // Order matters: an ADD or DROP COLUMN looks up a table that an earlier CREATE must
            // have put in the map, so an ALTER on an unseen table throws and fails the test.
            // Column names are lines starting with a bracketed name and a space, so CONSTRAINT
            // lines are skipped.
            if (m.Groups["ct"].Success)
                esquema[m.Groups["ct"].Value] = Regex.Matches(m.Groups["cols"].Value, @"^\s*\[(\w+)\] ", RegexOptions.Multiline)
                    .Select(c => c.Groups[1].Value).ToHashSet();
            else if (m.Groups["at"].Success) esquema[m.Groups["at"].Value].Add(m.Groups["ac"].Value);
            else if (m.Groups["dt"].Success) esquema[m.Groups["dt"].Value].Remove(m.Groups["dc"].Value);
            else esquema.Remove(m.Groups["dtt"].Value);
        }
        // The migrator creates the history table itself, and the model does not map it, so it is
        // left out of the comparison.
        esquema.Remove("__EFMigrationsHistory");

        var modelo = db.GetService<IDesignTimeModel>().Model.GetRelationalModel().Tables
            .ToDictionary(t => t.Name, t => t.Columns.Select(c => c.Name).ToHashSet());

        // Sorted key lists compare the two table sets. Each table's columns are then compared with
        // SetEquals, and the message lists what is missing and what is extra.
        Assert.Equal(modelo.Keys.Order(), esquema.Keys.Order());
        foreach (var (tabla, columnas) in modelo)
            Assert.True(columnas.SetEquals(esquema[tabla]),
                $"{tabla}: faltan [{string.Join(", ", columnas.Except(esquema[tabla]))}], sobran [{string.Join(", ", esquema[tabla].Except(columnas))}]");
        // Final guard: a model change with no migration fails here even if the replayed schema
        // matched.
        Assert.False(db.Database.HasPendingModelChanges());
    }
}
