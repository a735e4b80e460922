namespace DescargaXML.Core.Dominio;

public class ArchivoAlmacen
{
    public int Id { get; set; }
    public int EmpresaId { get; set; }
    public Empresa? Empresa { get; set; }

    /// <summary>Carpeta que representa en la vista de archivos.</summary>
    public string Carpeta { get; set; } = string.Empty;

    /// <summary>Ruta relativa a la raíz de la empresa.</summary>
    public string RutaRelativa { get; set; } = string.Empty;

    public TipoArchivoAlmacen Tipo { get; set; }

    public string HuellaSha256 { get; set; } = string.Empty;

    /// <summary>
    /// This is an int, so a file larger than int.MaxValue bytes (about 2 GB) cannot be recorded.
    /// </summary>
    public int TamanoBytes { get; set; }

    public DateTime GuardadoUtc { get; set; }

    /// <summary>
    /// Both timestamps are nullable, so a file can exist with neither of them set.
    /// </summary>
    public DateTime? BorradoPorPlazoUtc { get; set; }

    public DateTime? NoDisponibleUtc { get; set; }
}

public class FaltanteAlmacenEmpresa
{
    public int Id { get; set; }
    public int EmpresaId { get; set; }
    public Empresa? Empresa { get; set; }

    /// <summary>Rutas que la empresa tenía registradas i ya no están en su carpeta al revisarlo.</summary>
    public int Faltantes { get; set; }

    public DateTime RevisadoUtc { get; set; }
}

public class FallaMigracionAlmacen
{
    public int Id { get; set; }
    public int IdOrigen { get; set; }
    public string TablaOrigen { get; set; } = string.Empty;
    public string Motivo { get; set; } = string.Empty;
    public DateTime IntentoUtc { get; set; }
}

public class FallaVaciadoAlmacen
{
    public int Id { get; set; }
    /// <summary>
    /// Unlike FallaMigracionAlmacen, the source id, path, company and folder are all optional, so a
    /// failure can be recorded with only the table and the reason.
    /// </summary>
    public int? IdOrigen { get; set; }
    public string TablaOrigen { get; set; } = string.Empty;
    public string? RutaRelativa { get; set; }
    public int? EmpresaId { get; set; }
    public string? Carpeta { get; set; }
    public string Motivo { get; set; } = string.Empty;
    public DateTime IntentoUtc { get; set; }
}

public class EstadoMigracionAlmacen
{
    public int Id { get; set; }
    /// <summary>
    /// These are null until the migration has run or finished for the first time.
    /// </summary>
    public DateTime? UltimaCorridaMigracionUtc { get; set; }
    public DateTime? MigracionTerminadaUtc { get; set; }
    public string? UltimoMotivoFalla { get; set; }

    /// <summary>Última vez que el ciclo automático pasó por encima de las carpetas buscando lo que se migró a medias.</summary>
    public DateTime? UltimaRevisionUtc { get; set; }

    public int FaltantesRevision { get; set; }

    /// <summary>Cuándo terminó cada fase de la limpieza, para el panel. Null las que todavía no corren.</summary>
    public DateTime? VaciadoTerminadoUtc { get; set; }
    public DateTime? RetiroColumnasIniciadoUtc { get; set; }
    public DateTime? RetiroColumnasTerminadoUtc { get; set; }
}
