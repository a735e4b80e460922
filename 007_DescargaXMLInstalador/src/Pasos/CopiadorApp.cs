namespace DescargaXML.Instalador.Pasos;

// Copia el app que va en instalacion\app a la carpeta de IIS sin tocar lo que es del cliente (instalacion.json,
// almacen, los temporales).
public static class CopiadorApp
{
   // Lo que es del cliente y no debe reemplazarse al copiar el app encima.
   public static readonly IReadOnlySet<string> Preservados = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
   {
      "instalacion.json", "almacen", "exportaciones-temp", "cargas-temp", "logs", "diagnostico-portal",
   };

   /// <summary>
   /// These are the same names as Preservados minus instalacion.json. They are the folders created
   /// empty for a new install.
   /// </summary>
   private static readonly IReadOnlySet<string> Datos = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
   {
      "almacen", "exportaciones-temp", "cargas-temp", "logs", "diagnostico-portal",
   };

   private static readonly IReadOnlySet<string> Nada = new HashSet<string>();

   // Conserva la versión anterior al actualizar: si la migración deja la base en mal estado, queda a mano para
   // publicarla de nuevo y restaurar el respaldo del SQL.
   public static void RespaldarApp(string carpeta, string destino)
   {
      // The previous backup is deleted first so the copy is exact, without leftovers from an older
      // version.
      if (Directory.Exists(destino))
      {
         Directory.Delete(destino, recursive: true);
      }

      Copiar(carpeta, destino, OmitidosEnRespaldo);
   }

   // Lo que no se copia al respaldar la versión anterior: los datos del cliente se quedan en su carpeta.
   private static readonly IReadOnlySet<string> OmitidosEnRespaldo = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
   {
      "instalacion.json", "almacen", "exportaciones-temp", "cargas-temp", "logs", "diagnostico-portal",
   };

   // Todo lo que no está en `omitirEnRaiz` se copia de forma que lo que ya existe se sobrescribe y lo que el cliente
   // agregó se conserva.
   public static void Copiar(string origen, string destino, IReadOnlySet<string> omitirEnRaiz)
   {
      // Exclusions apply only at the root. Subfolders are copied with Nada, so a nested folder
      // named "logs" is still copied.
      Directory.CreateDirectory(destino);
      foreach (string archivo in Directory.GetFiles(origen))
      {
         string nombre = Path.GetFileName(archivo);
         if (!omitirEnRaiz.Contains(nombre))
         {
            // Files that already exist are overwritten. Files present only in the destination are
            // left alone.
            File.Copy(archivo, Path.Combine(destino, nombre), overwrite: true);
         }
      }

      foreach (string directorio in Directory.GetDirectories(origen))
      {
         string nombre = Path.GetFileName(directorio);
         if (!omitirEnRaiz.Contains(nombre))
         {
            Copiar(directorio, Path.Combine(destino, nombre), omitirEnRaiz: Nada);
         }
      }
   }

   public static void CrearCarpetasDeDatos(string carpeta)
   {
      foreach (string datos in Datos)
      {
         // CreateDirectory does nothing if the folder already exists, so this can be repeated on
         // an existing install.
         Directory.CreateDirectory(Path.Combine(carpeta, datos));
      }
   }
}
