using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DescargaXML.Core.Migrations
{
    /// <summary>
    /// <para>Migracion escrita a mano que retira columnas
    /// <c>varbinary(max)</c>/<c>nvarchar(max)</c> que los tipos C# ya no mapean.</para>
    /// <list type="bullet">
    /// <item><description><c>OpinionesCumplimiento.Pdf</c>,
    /// <c>ConstanciasFiscales.Pdf</c>, <c>DocumentosDeclaracion.Pdf</c>,
    /// <c>AcusesContabilidad.Pdf</c>, <c>NotificacionesBuzon.PdfAviso</c>,
    /// <c>NotificacionesBuzon.PdfActo</c>, <c>NotificacionesBuzon.PdfAcuse</c>,
    /// <c>VisorNominaAnual.PdfDetalleMensual</c>:
    /// <c>IF COL_LENGTH(...) IS NOT NULL EXEC('IF NOT EXISTS (SELECT 1 FROM
    /// [tabla] WHERE [columna] IS NOT NULL) ALTER TABLE [tabla] DROP COLUMN
    /// [columna]');</c>, y el bloque simetrico del <c>Down</c>.</description></item>
    /// <item><description><c>DeterminacionesIva.ResultadoJson</c> (nvarchar(max)):
    /// mismo patron, pero la columna solo se retira si no tiene filas con
    /// contenido no nulo y no vacio.</description></item>
    /// </list>
    /// </summary>
    public partial class RetirarColumnasAlmacen : Migration
    {
        /// <summary>SQL fijo escrito en codigo para la migracion.</summary>
        public static class SqlCongelado
        {
            /// <summary>Proveedor al que corresponde el SQL que sigue.</summary>
            public const string ProveedorSqlServer = "Microsoft.EntityFrameworkCore.SqlServer";

            /// <summary>DeterminacionesIva.ResultadoJson: se hace nullable si la
            /// columna existe. No altera los datos, solo la nulabilidad.</summary>
            public const string HacerNullableResultadoJson =
                "IF COL_LENGTH(N'[dbo].[DeterminacionesIva]', N'ResultadoJson') IS NOT NULL\n" +
                "EXEC('ALTER TABLE [dbo].[DeterminacionesIva] ALTER COLUMN [ResultadoJson] nvarchar(max) NULL');";

            /// <summary>Por columna: tabla, nombre, SQL del Up (DROP COLUMN solo si
            /// la columna existe y no contiene datos) y SQL del Down (ADD COLUMN
            /// sin datos, solo si la columna no existe).</summary>
            public static readonly (string Tabla, string Columna, string UpSql, string DownSql)[] Columnas = new (string Tabla, string Columna, string UpSql, string DownSql)[]
            {
                (
                    Tabla: "OpinionesCumplimiento", Columna: "Pdf",
                    UpSql: "IF COL_LENGTH(N'[dbo].[OpinionesCumplimiento]', N'Pdf') IS NOT NULL\nEXEC('IF NOT EXISTS (SELECT 1 FROM [dbo].[OpinionesCumplimiento] WHERE [Pdf] IS NOT NULL) ALTER TABLE [dbo].[OpinionesCumplimiento] DROP COLUMN [Pdf]');",
                    DownSql: "IF COL_LENGTH(N'[dbo].[OpinionesCumplimiento]', N'Pdf') IS NULL\nEXEC('ALTER TABLE [dbo].[OpinionesCumplimiento] ADD [Pdf] varbinary(max) NULL');"
                ),
                (
                    Tabla: "ConstanciasFiscales", Columna: "Pdf",
                    UpSql: "IF COL_LENGTH(N'[dbo].[ConstanciasFiscales]', N'Pdf') IS NOT NULL\nEXEC('IF NOT EXISTS (SELECT 1 FROM [dbo].[ConstanciasFiscales] WHERE [Pdf] IS NOT NULL) ALTER TABLE [dbo].[ConstanciasFiscales] DROP COLUMN [Pdf]');",
                    DownSql: "IF COL_LENGTH(N'[dbo].[ConstanciasFiscales]', N'Pdf') IS NULL\nEXEC('ALTER TABLE [dbo].[ConstanciasFiscales] ADD [Pdf] varbinary(max) NULL');"
                ),
                (
                    Tabla: "DocumentosDeclaracion", Columna: "Pdf",
                    UpSql: "IF COL_LENGTH(N'[dbo].[DocumentosDeclaracion]', N'Pdf') IS NOT NULL\nEXEC('IF NOT EXISTS (SELECT 1 FROM [dbo].[DocumentosDeclaracion] WHERE [Pdf] IS NOT NULL) ALTER TABLE [dbo].[DocumentosDeclaracion] DROP COLUMN [Pdf]');",
                    DownSql: "IF COL_LENGTH(N'[dbo].[DocumentosDeclaracion]', N'Pdf') IS NULL\nEXEC('ALTER TABLE [dbo].[DocumentosDeclaracion] ADD [Pdf] varbinary(max) NULL');"
                ),
                (
                    Tabla: "AcusesContabilidad", Columna: "Pdf",
                    UpSql: "IF COL_LENGTH(N'[dbo].[AcusesContabilidad]', N'Pdf') IS NOT NULL\nEXEC('IF NOT EXISTS (SELECT 1 FROM [dbo].[AcusesContabilidad] WHERE [Pdf] IS NOT NULL) ALTER TABLE [dbo].[AcusesContabilidad] DROP COLUMN [Pdf]');",
                    DownSql: "IF COL_LENGTH(N'[dbo].[AcusesContabilidad]', N'Pdf') IS NULL\nEXEC('ALTER TABLE [dbo].[AcusesContabilidad] ADD [Pdf] varbinary(max) NULL');"
                ),
                (
                    Tabla: "NotificacionesBuzon", Columna: "PdfAviso",
                    UpSql: "IF COL_LENGTH(N'[dbo].[NotificacionesBuzon]', N'PdfAviso') IS NOT NULL\nEXEC('IF NOT EXISTS (SELECT 1 FROM [dbo].[NotificacionesBuzon] WHERE [PdfAviso] IS NOT NULL) ALTER TABLE [dbo].[NotificacionesBuzon] DROP COLUMN [PdfAviso]');",
                    DownSql: "IF COL_LENGTH(N'[dbo].[NotificacionesBuzon]', N'PdfAviso') IS NULL\nEXEC('ALTER TABLE [dbo].[NotificacionesBuzon] ADD [PdfAviso] varbinary(max) NULL');"
                ),
                (
                    Tabla: "NotificacionesBuzon", Columna: "PdfActo",
                    UpSql: "IF COL_LENGTH(N'[dbo].[NotificacionesBuzon]', N'PdfActo') IS NOT NULL\nEXEC('IF NOT EXISTS (SELECT 1 FROM [dbo].[NotificacionesBuzon] WHERE [PdfActo] IS NOT NULL) ALTER TABLE [dbo].[NotificacionesBuzon] DROP COLUMN [PdfActo]');",
                    DownSql: "IF COL_LENGTH(N'[dbo].[NotificacionesBuzon]', N'PdfActo') IS NULL\nEXEC('ALTER TABLE [dbo].[NotificacionesBuzon] ADD [PdfActo] varbinary(max) NULL');"
                ),
                (
                    Tabla: "NotificacionesBuzon", Columna: "PdfAcuse",
                    UpSql: "IF COL_LENGTH(N'[dbo].[NotificacionesBuzon]', N'PdfAcuse') IS NOT NULL\nEXEC('IF NOT EXISTS (SELECT 1 FROM [dbo].[NotificacionesBuzon] WHERE [PdfAcuse] IS NOT NULL) ALTER TABLE [dbo].[NotificacionesBuzon] DROP COLUMN [PdfAcuse]');",
                    DownSql: "IF COL_LENGTH(N'[dbo].[NotificacionesBuzon]', N'PdfAcuse') IS NULL\nEXEC('ALTER TABLE [dbo].[NotificacionesBuzon] ADD [PdfAcuse] varbinary(max) NULL');"
                ),
                (
                    Tabla: "VisorNominaAnual", Columna: "PdfDetalleMensual",
                    UpSql: "IF COL_LENGTH(N'[dbo].[VisorNominaAnual]', N'PdfDetalleMensual') IS NOT NULL\nEXEC('IF NOT EXISTS (SELECT 1 FROM [dbo].[VisorNominaAnual] WHERE [PdfDetalleMensual] IS NOT NULL) ALTER TABLE [dbo].[VisorNominaAnual] DROP COLUMN [PdfDetalleMensual]');",
                    DownSql: "IF COL_LENGTH(N'[dbo].[VisorNominaAnual]', N'PdfDetalleMensual') IS NULL\nEXEC('ALTER TABLE [dbo].[VisorNominaAnual] ADD [PdfDetalleMensual] varbinary(max) NULL');"
                ),
                (
                    Tabla: "DeterminacionesIva", Columna: "ResultadoJson",
                    UpSql: "IF COL_LENGTH(N'[dbo].[DeterminacionesIva]', N'ResultadoJson') IS NOT NULL\nEXEC('IF NOT EXISTS (SELECT 1 FROM [dbo].[DeterminacionesIva] WHERE [ResultadoJson] IS NOT NULL AND [ResultadoJson] <> '''') ALTER TABLE [dbo].[DeterminacionesIva] DROP COLUMN [ResultadoJson]');",
                    DownSql: "IF COL_LENGTH(N'[dbo].[DeterminacionesIva]', N'ResultadoJson') IS NULL\nEXEC('ALTER TABLE [dbo].[DeterminacionesIva] ADD [ResultadoJson] nvarchar(max) NOT NULL DEFAULT ''''');"
                )
            };
        }
    }
}
