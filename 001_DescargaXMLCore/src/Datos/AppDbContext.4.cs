using DescargaXML.Core.Dominio;
using DescargaXML.Core.Fiscal;
using DescargaXML.Core.Facilidades;
using DescargaXML.Core.PortalSat;
using DescargaXML.Core.Identity;
using Microsoft.AspNetCore.DataProtection.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Datos;

/// <summary>
/// Contexto EF de API + ADD: empresas, usuarios, CFDI y claves de protección.
/// </summary>
public partial class AppDbContext : DbContext, IDataProtectionKeyContext
{
    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options) { }

    public DbSet<Empresa> Empresas => Set<Empresa>();
    public DbSet<Usuario> Usuarios => Set<Usuario>();
    public DbSet<CfdiDescargado> CfdisDescargados => Set<CfdiDescargado>();
    public DbSet<IntentoPortalSat> IntentosPortalSat => Set<IntentoPortalSat>();
    public DbSet<PrimeraDescargaPortal> PrimeraDescargaPortal => Set<PrimeraDescargaPortal>();
    public DbSet<ValidacionDesactivada> ValidacionesDesactivadas => Set<ValidacionDesactivada>();
    public DbSet<PendienteCliente> Pendientes => Set<PendienteCliente>();
    public DbSet<ActividadPendiente> ActividadesPendientes => Set<ActividadPendiente>();
    public DbSet<TareaRecurrente> TareasRecurrentes => Set<TareaRecurrente>();
    public DbSet<SolicitudNuevaEmpresa> SolicitudesNuevaEmpresa => Set<SolicitudNuevaEmpresa>();
    public DbSet<RecurrenteDespacho> RecurrentesDespacho => Set<RecurrenteDespacho>();
    public DbSet<HoraPendiente> HorasPendiente => Set<HoraPendiente>();
    public DbSet<ReglaFacilidad> ReglasFacilidad => Set<ReglaFacilidad>();
    public DbSet<DecisionIvaPago> DecisionesIvaPago => Set<DecisionIvaPago>();
    public DbSet<DataProtectionKey> DataProtectionKeys => Set<DataProtectionKey>();

    protected override void OnModelCreating(ModelBuilder model)
    {
        // Tablas de OpenIddict en este mismo contexto; IDataProtectionKeyContext aporta además
        // la entidad DataProtectionKey.
        model.UseOpenIddict();

        model.Entity<Empresa>(e =>
        {
            e.Property(x => x.NombreFiel).HasMaxLength(80);
            e.Property(x => x.ContraseniaFiel).HasMaxLength(500);
            e.Property(x => x.NombreCiec).HasMaxLength(80);
            e.Property(x => x.ContraseniaCiec).HasMaxLength(500);
            // Stored as the enum member's name, so renaming a member leaves existing rows that no
            // longer map. Every name must fit in 16 characters.
            e.Property(x => x.ModoElegido).HasConversion<string>().HasMaxLength(16);
            // Required. The length fits a GUID in its 36-character hyphenated text form.
            e.Property(x => x.GuidEmpresaDalriren).HasMaxLength(36).IsRequired();
            e.Property(x => x.MotivoEstado).HasMaxLength(300);
            // GuidEmpresaDalriren se indexa en migración manual.
        });

        model.Entity<Usuario>(e =>
        {
            // Deleting a company also deletes its users in the database.
            e.HasOne(x => x.Empresa).WithMany(x => x.Usuarios)
                .HasForeignKey(x => x.EmpresaId).OnDelete(DeleteBehavior.Cascade);
            e.Property(x => x.Rol).HasConversion<string>().HasMaxLength(16);
            e.HasIndex(x => x.EmpresaId);
        });

        model.Entity<CfdiDescargado>(e =>
        {
            e.Property(x => x.EstadoSat).HasConversion<string>().HasMaxLength(16);
            e.Property(x => x.Origen).HasConversion<string>().HasMaxLength(16);
            e.Property(x => x.TipoDeComprobante).HasConversion<string>().HasMaxLength(8);
            // A UUID is unique only within one company, so the same CFDI can be stored once for
            // each company that downloads it.
            e.HasIndex(x => new { x.EmpresaId, x.Uuid }).IsUnique();
            e.HasIndex(x => new { x.EmpresaId, x.FechaEmision });
        });

        model.Entity<IntentoPortalSat>(e =>
        {
            e.ToTable("IntentosPortalSat");
            e.Property(x => x.Clave).HasMaxLength(40).IsRequired();
            e.Property(x => x.Tipo).HasConversion<string>().HasMaxLength(16).IsRequired();
            e.Property(x => x.Resultado).HasConversion<string>().HasMaxLength(16).IsRequired();
            e.Property(x => x.Origen).HasMaxLength(40).IsRequired();
            e.Property(x => x.Mensaje).HasMaxLength(300).IsRequired().HasDefaultValue(string.Empty);
            e.HasIndex(x => new { x.EmpresaId, x.FechaIntento, x.Resultado });
            e.HasIndex(x => new { x.EmpresaId, x.Tipo, x.FechaIntento });
        });

        model.Entity<PrimeraDescargaPortal>(e =>
        {
            e.ToTable("PrimeraDescargaPortal");
            e.Property(x => x.Estado).HasConversion<string>().HasMaxLength(16).IsRequired();
            // EF Core leaves out of the INSERT any value equal to the enum's CLR default, so such
            // a row takes Alta from the column default.
            e.Property(x => x.Origen).HasConversion<string>().HasMaxLength(16).IsRequired()
                .HasDefaultValue(OrigenPlanPortal.Alta);
            e.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId)
                .OnDelete(DeleteBehavior.Cascade);
            // The database neither cascades nor clears this key, so it refuses to delete an
            // attempt still referenced here.
            e.HasOne(x => x.IntentoPortalSat).WithMany().HasForeignKey(x => x.IntentoPortalSatId)
                .OnDelete(DeleteBehavior.NoAction);
            e.HasIndex(x => new { x.EmpresaId, x.Estado });
        });

        model.Entity<ValidacionDesactivada>(e =>
        {
            e.ToTable("ValidacionesDesactivadas");
            // There is one row per company and key. Disabling the same key twice for a company
            // collides with the primary key.
            e.HasKey(x => new { x.EmpresaId, x.Clave });
            e.Property(x => x.Clave).HasMaxLength(40);
            e.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        // Pendientes del cliente: tareas ligadas a la empresa.
        model.Entity<PendienteCliente>(e =>
        {
            e.ToTable("Pendientes");
            // Clave, Motivo y Enlace son obligatorios.
            e.Property(x => x.Clave).HasMaxLength(64).IsRequired();
            e.Property(x => x.Motivo).HasMaxLength(500).IsRequired();
            e.Property(x => x.Enlace).HasMaxLength(400).IsRequired();
            // Un pendiente ACTIVO lleva su clave una sola vez por empresa y tipo: no se crea el mismo dos
            // veces (concurrencia), pero el tipo importa — la clave de respaldo (ej. RFC a secas) puede
            // repetirse entre pendientes de creación, aclaración u obligación de tipos distintos.
            e.HasIndex(x => new { x.EmpresaId, x.Tipo, x.Clave })
                .IsUnique().HasFilter("[Estado] <> 3");
            e.HasIndex(x => new { x.EmpresaId, x.Estado });
            e.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId)
                .OnDelete(DeleteBehavior.Cascade);
            // Deleting a pending item deletes its activities, and also its hours below.
            e.HasMany(x => x.Actividades).WithOne(x => x.Pendiente).HasForeignKey(x => x.PendienteClienteId)
                .OnDelete(DeleteBehavior.Cascade);

            // Recurrencia y horas.
            e.Property(x => x.Titulo).HasMaxLength(200);
            e.HasOne(x => x.Recurrente).WithMany().HasForeignKey(x => x.RecurrenteId)
                .OnDelete(DeleteBehavior.NoAction); // ciclo múltiple con Empresa (SQL Server)
            e.HasMany(x => x.Horas).WithOne(x => x.Pendiente).HasForeignKey(x => x.PendienteClienteId)
                .OnDelete(DeleteBehavior.Cascade);
            e.HasOne(x => x.Responsable).WithMany().HasForeignKey(x => x.ResponsableId)
                .OnDelete(DeleteBehavior.NoAction); // ciclo múltiple (SQL Server)
            e.HasIndex(x => new { x.ResponsableId, x.Estado });
        });

        // Regla de facilidades (umbral configurable por ejercicio y persona física/moral).
        model.Entity<ReglaFacilidad>(e =>
        {
            e.ToTable("ReglasFacilidad");
            e.Property(x => x.Clave).HasMaxLength(20).IsRequired();
            e.Property(x => x.Nombre).HasMaxLength(200).IsRequired();
            // Tope keeps two decimals and at most 16 integer digits, e.g. 9999999999999999.99.
            e.Property(x => x.Tope).HasPrecision(18, 2);
            // There is one rule per fiscal year, key and person type, so a new year needs its own
            // row.
            e.HasIndex(x => new { x.Ejercicio, x.Clave, x.Persona }).IsUnique();
        });

        // Decisión actual de IVA para cada pago recibido.
        model.Entity<DecisionIvaPago>(e =>
        {
            // Deleting the payment CFDI removes its VAT decisions.
            e.HasOne(x => x.Cfdi).WithMany().HasForeignKey(x => x.CfdiId)
                .OnDelete(DeleteBehavior.Cascade);
            // The unique index below has its filter cleared. EF Core would otherwise add IS NOT
            // NULL for any nullable column in it, and rows holding nulls would escape the check.
            e.Property(x => x.UuidRelacionado).HasMaxLength(36).IsRequired();
            // Un CFDI de pago lista un documento por vez: la misma ficha del SAT puede aparecer en
            // varios pagos sin que por ello la clave natural se repita.
            e.HasIndex(x => new { x.CfdiId, x.UuidRelacionado, x.NumParcialidad })
                .IsUnique()
                .HasFilter(null);
        });

    }
}
