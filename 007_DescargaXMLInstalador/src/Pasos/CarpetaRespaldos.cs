using DescargaXML.Instalador.Infraestructura;
using DescargaXML.Instalador.Modelo;

namespace DescargaXML.Instalador.Pasos;

// La carpeta de respaldos queda apartada de la aplicación: el app pool y, si es de este equipo, la cuenta de
// SQL Server tienen que poder escribir ahí.
public static class CarpetaRespaldos
{
   public const string RutaPorDefecto = @"C:\ProgramData\PelterioControlAgent\Respaldos";

   public const string AvisoSqlRemoto = "SQL Server está en otro equipo: los respaldos de la base desde Control Agent no van a funcionar en esta carpeta.";

   public static string AvisoSinCuenta(string ruta) =>
      $"No encontré con qué cuenta corre SQL Server; los respaldos de la base pueden fallar hasta que des Modificar en {ruta} a esa cuenta.";

   public static string AvisoFallo(string ruta, string motivo) =>
      $"No pude preparar la carpeta de respaldos ({ruta}): {motivo}. Los respaldos desde Control Agent no funcionarán hasta que la prepares.";

   // Protege la carpeta y da Modificar al app pool y, si SQL Server es local, a la cuenta con la que corre.
   public static async Task PrepararAsync(ISistema s, ISqlAdmin sql, string cadenaMaster, string appPool, IProgress<AvanceInstalacion> p, string? ruta = null)
   {
      // When no path is given, the default backup folder is used.
      ruta ??= RutaPorDefecto;
      try
      {
         // The folder is protected before permissions are granted, so the Modify grants are added
         // on top of the protection.
         s.ProtegerCarpeta(ruta);
         s.DarModificar(ruta, "IIS APPPOOL\\" + appPool);

         // Only a local SQL Server writes the .bak to this folder, so only its service account
         // receives Modify. A remote server just produces a warning.
         if (await sql.SqlEsLocalAsync(cadenaMaster))
         {
            string? cuenta = await sql.CuentaServicioSqlAsync(cadenaMaster);
            if (cuenta is not null)
            {
               s.DarModificar(ruta, cuenta);
            }
            else
            {
               p.Report(AvanceInstalacion.Aviso(AvisoSinCuenta(ruta)));
            }
         }
         else
         {
            p.Report(AvanceInstalacion.Aviso(AvisoSqlRemoto));
         }
      }
      catch (Exception e)
      {
         // No detiene la instalación.
         p.Report(AvanceInstalacion.Aviso(AvisoFallo(ruta, e.Message)));
      }
   }
}
