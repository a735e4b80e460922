using DescargaXML.Core.Dominio;
using DescargaXML.Core.Facilidades;
using DescargaXML.Core.PortalSat;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace DescargaXML.Core.Datos;

/// <summary>
/// Configuración de las entidades que <see cref="AppDbContext"/> delega con
/// <c>modelo.Entity&lt;T&gt;(AccesoNasMapeo.ConfigurarT)</c>.
/// </summary>
public static class AccesoNasMapeo
{
    public static void ConfigurarLoteDescarga(EntityTypeBuilder<LoteDescarga> e)
    {
        e.Property(x => x.IdSolicitudSat).HasMaxLength(100);
        e.HasIndex(x => new { x.EmpresaId, x.Estado });
        e.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId);
    }

    public static void ConfigurarLoteRetenciones(EntityTypeBuilder<LoteRetenciones> e)
    {
        // The table name is fixed here, so renaming the DbSet doesn't rename the table.
        e.ToTable("LotesRetenciones");
        e.Property(x => x.IdSolicitudSat).HasMaxLength(100);
        e.HasIndex(x => new { x.EmpresaId, x.Estado });

        // Error text over 4000 characters doesn't fit this column.
        e.Property(x => x.UltimoError).HasMaxLength(4000);

        e.HasOne(x => x.Empresa)
            .WithMany()
            .HasForeignKey(x => x.EmpresaId)
            .OnDelete(DeleteBehavior.NoAction);
    }

    public static void ConfigurarEmpresaApoyo(EntityTypeBuilder<EmpresaApoyo> e)
    {
        // The key is composite, so a user can support a given company only once, and there is no
        // separate Id column.
        e.HasKey(x => new { x.EmpresaId, x.UsuarioId });
        // Both sides cascade. Deleting either the Empresa or the Usuario removes the support row.
        e.HasOne(x => x.Empresa)
            .WithMany(x => x.Apoyos)
            .HasForeignKey(x => x.EmpresaId)
            .OnDelete(DeleteBehavior.Cascade);
        e.HasOne(x => x.Usuario)
            .WithMany()
            .HasForeignKey(x => x.UsuarioId)
            .OnDelete(DeleteBehavior.Cascade);
        e.HasIndex(x => x.UsuarioId);
    }

    public static void ConfigurarGeneracionAltasCodigo(EntityTypeBuilder<GeneracionAltasCodigo> e)
    {
        e.ToTable("GeneracionesAltasCodigos");
        e.Property(x => x.Rfc).HasMaxLength(13).IsRequired();
        e.Property(x => x.TipoCodigo).HasMaxLength(10).IsRequired();
        e.Property(x => x.Codigo).HasMaxLength(30).IsRequired();
        // Unique over the whole table: a (TipoCodigo, Codigo) pair already used by one generation
        // can't be inserted for another.
        e.HasIndex(x => new { x.TipoCodigo, x.Codigo }).IsUnique();
        e.HasIndex(x => x.Rfc);
        // Deleting a GeneracionAltas deletes its codes, which frees those pairs for reuse.
        e.HasOne(x => x.Generacion).WithMany(x => x.Codigos)
            .HasForeignKey(x => x.GeneracionAltasId)
            .OnDelete(DeleteBehavior.Cascade);
    }

    public static void ConfigurarPrimeraDescargaPortal(EntityTypeBuilder<PrimeraDescargaPortal> e)
    {
        e.ToTable("PrimeraDescargaPortal");
        e.Property(x => x.Estado).HasConversion<string>().HasMaxLength(16).IsRequired();
        // EF Core leaves out of the INSERT any value equal to the enum's CLR default, so such a
        // row takes Alta from the column default.
        e.Property(x => x.Origen).HasConversion<string>().HasMaxLength(16).IsRequired()
            .HasDefaultValue(OrigenPlanPortal.Alta);
        e.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId)
            .OnDelete(DeleteBehavior.Cascade);
        // The database neither cascades nor clears this key, so it refuses to delete an attempt
        // still referenced here.
        e.HasOne(x => x.IntentoPortalSat).WithMany().HasForeignKey(x => x.IntentoPortalSatId)
            .OnDelete(DeleteBehavior.NoAction);
        e.HasIndex(x => new { x.EmpresaId, x.Estado });
    }

    public static void ConfigurarValidacionDesactivada(EntityTypeBuilder<ValidacionDesactivada> e)
    {
        e.ToTable("ValidacionesDesactivadas");
        // One row per company and key. Disabling the same key twice for a company collides with
        // the primary key.
        e.HasKey(x => new { x.EmpresaId, x.Clave });
        e.Property(x => x.Clave).HasMaxLength(40);
        e.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId)
            .OnDelete(DeleteBehavior.Cascade);
    }

    public static void ConfigurarPendienteCliente(EntityTypeBuilder<PendienteCliente> e)
    {
        e.ToTable("Pendientes");
        e.Property(x => x.Clave).HasMaxLength(64).IsRequired();
        e.Property(x => x.Motivo).HasMaxLength(500).IsRequired();
        e.Property(x => x.Enlace).HasMaxLength(400).IsRequired();
        // An open pending item carries its key once per company and type.
        e.HasIndex(x => new { x.EmpresaId, x.Tipo, x.Clave })
            .IsUnique().HasFilter("[Estado] <> 3");
        e.HasIndex(x => new { x.EmpresaId, x.Estado });
        e.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId)
            .OnDelete(DeleteBehavior.Cascade);
        // Deleting a pending item deletes its activities, and also its hours below.
        e.HasMany(x => x.Actividades).WithOne(x => x.Pendiente).HasForeignKey(x => x.PendienteClienteId)
            .OnDelete(DeleteBehavior.Cascade);

        e.Property(x => x.Titulo).HasMaxLength(200);
        e.HasOne(x => x.Recurrente).WithMany().HasForeignKey(x => x.RecurrenteId)
            .OnDelete(DeleteBehavior.NoAction); // ciclo múltiple con Empresa (SQL Server)
        e.HasMany(x => x.Horas).WithOne(x => x.Pendiente).HasForeignKey(x => x.PendienteClienteId)
            .OnDelete(DeleteBehavior.Cascade);
        e.HasOne(x => x.Responsable).WithMany().HasForeignKey(x => x.ResponsableId)
            .OnDelete(DeleteBehavior.NoAction); // ciclo múltiple (SQL Server)
        e.HasIndex(x => new { x.ResponsableId, x.Estado });
    }

    public static void ConfigurarReglaFacilidad(EntityTypeBuilder<ReglaFacilidad> e)
    {
        e.ToTable("ReglasFacilidad");
        e.Property(x => x.Clave).HasMaxLength(20).IsRequired();
        e.Property(x => x.Nombre).HasMaxLength(200).IsRequired();
        e.Property(x => x.Tope).HasPrecision(18, 2);
        // One rule per fiscal year, key and person type, so a new year needs its own row.
        e.HasIndex(x => new { x.Ejercicio, x.Clave, x.Persona }).IsUnique();
    }

    public static void ConfigurarDecisionIvaPago(EntityTypeBuilder<DecisionIvaPago> e)
    {
        // Deleting the payment CFDI removes its VAT decisions.
        e.HasOne(x => x.Cfdi).WithMany().HasForeignKey(x => x.CfdiId)
            .OnDelete(DeleteBehavior.Cascade);
        e.Property(x => x.UuidRelacionado).HasMaxLength(36).IsRequired();
        // A payment CFDI lists a document once; the filter is cleared so rows with a null
        // NumParcialidad are also checked.
        e.HasIndex(x => new { x.CfdiId, x.UuidRelacionado, x.NumParcialidad })
            .IsUnique()
            .HasFilter(null);
    }
}
