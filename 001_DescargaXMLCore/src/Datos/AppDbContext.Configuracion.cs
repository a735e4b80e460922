/*
 * Maps the application's domain entities onto database tables and stamps a new RowVersion on
 * modified users at save time. The SaveChanges override walks the change tracker before handing
 * off to the base save, so the stamp goes out in the same batch as the user's other edits.
 * OnModelCreating runs the base configuration, registers the OpenIddict entities, and then
 * configures the entities one block at a time. Each block sets table names, string lengths,
 * decimal precisions, unique and filtered indexes, relationships with their delete rules, and
 * properties kept out of the schema. Several entities hand their whole mapping to static
 * AccesoNasMapeo methods. Lengths, precisions, indexes and delete rules declared here shape the
 * schema EF Core builds; EF Core itself does not shorten a string that exceeds a declared length.
 */
using DescargaXML.Core.Dominio;
using Microsoft.AspNetCore.DataProtection.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Datos;

public partial class AppDbContext : DbContext, IDataProtectionKeyContext
{
    // Sobrescribir el método de guardado para actualizar RowVersion automáticamente
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        // Only Usuario entries are visited, so other tracked entities pass through untouched.
        // Entries() runs change detection first by default, so a user edited in memory without an
        // explicit Update call still shows up here as Modified.
        foreach (var entry in ChangeTracker.Entries<Usuario>())
        {
            // Added and Deleted users keep whatever RowVersion they already carry. Each Modified
            // user gets the 16 bytes of a fresh Guid, so two successive edits of the same row
            // never write the same value.
            if (entry.State == EntityState.Modified)
                entry.Entity.RowVersion = Guid.NewGuid().ToByteArray();
        }
        // The stamp is assigned before this call so it is saved along with the user's other
        // changes. An assignment after the base save would only mark the entity dirty again for a
        // later save.
        return base.SaveChanges(acceptAllChangesOnSuccess);
    }

    /// <summary>
    /// EF Core builds the model from this method once per context type and caches it. Edits here
    /// change the mapping that every later context instance uses, not any stored data.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelo)
    {
        // Fluent calls made later win over earlier ones for the same property, so the per-entity
        // settings below override anything set by the base call.
        base.OnModelCreating(modelo);
        // Tablas de OpenIddict en este mismo contexto; IDataProtectionKeyContext aporta además
        // la entidad DataProtectionKey.
        modelo.UseOpenIddict();

        // Many of the entities configured below point back to Empresa through EmpresaId, so the
        // limits and indexes set here apply to every company that others depend on.
        modelo.Entity<Empresa>(e =>
        {
            // Rfc is required and capped at 13 characters. RFC columns in the other blocks use the
            // same 13-character limit.
            e.Property(x => x.Rfc).HasMaxLength(13).IsRequired();
            e.Property(x => x.RazonSocial).HasMaxLength(250).IsRequired();
            e.Property(x => x.GuidEmpresaDalriren).HasMaxLength(100).IsRequired();
            e.Property(x => x.TipoDocumentoDalriren).HasMaxLength(100).IsRequired();
            e.Property(x => x.BasesContables).HasMaxLength(400);
            // EF Core treats a PoliticaContabilizacion equal to the CLR default of its type as
            // unset. On insert it then leaves the column out, and the database fills in
            // SegunHistorial.
            e.Property(x => x.PoliticaContabilizacion)
                .HasDefaultValue(Contabilizacion.PoliticaContabilizacion.SegunHistorial);
            // Together with the 13-character limit, this unique index means that saving a second
            // company with an RFC already in use fails with a DbUpdateException.
            e.HasIndex(x => x.Rfc).IsUnique();
            // Rows whose GuidEmpresaDalriren is an empty string are left out of this index, so any
            // number of them can coexist. Non-empty values must be unique across all companies.
            e.HasIndex(x => x.GuidEmpresaDalriren).IsUnique().HasFilter("[GuidEmpresaDalriren] <> ''");

            // Restrict blocks deleting a user while any company still names that user as
            // Responsable. WithMany() with no argument gives Usuario no collection of the
            // companies it is responsible for.
            e.HasOne(x => x.Responsable)
                .WithMany()
                .HasForeignKey(x => x.ResponsableId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        // No ToTable call here, so EF Core's convention picks the table name: the DbSet property
        // name if the context declares one, otherwise the type name.
        modelo.Entity<CfdiDescargado>(e =>
        {
            // Thirty-six characters holds a UUID in its usual hyphenated 8-4-4-4-12 text form.
            e.Property(x => x.Uuid).HasMaxLength(36).IsRequired();
            e.Property(x => x.RfcEmisor).HasMaxLength(13).IsRequired();
            e.Property(x => x.RfcReceptor).HasMaxLength(13).IsRequired();
            e.Property(x => x.TipoComprobante).HasMaxLength(2).IsRequired();
            e.Property(x => x.RutaArchivo).HasMaxLength(500);
            e.Property(x => x.RegistroPatronal).HasMaxLength(20);
            e.Property(x => x.NoCertificado).HasMaxLength(20);
            // Precision (18, 2) keeps 16 integer digits and 2 decimals. An amount such as 1500.456
            // cannot keep its third decimal once stored.
            e.Property(x => x.Total).HasPrecision(18, 2);
            e.Property(x => x.Subtotal).HasPrecision(18, 2);
            e.Property(x => x.ImpuestosTrasladados).HasPrecision(18, 2);
            e.Property(x => x.ImpuestosRetenidos).HasPrecision(18, 2);
            // Exchange rates keep six decimals, so 17.123456 is stored whole, while the amounts
            // around it are held at two.
            e.Property(x => x.TipoCambio).HasPrecision(18, 6);
            e.Property(x => x.NominaPercepciones).HasPrecision(18, 2);
            e.Property(x => x.NominaOtrosPagos).HasPrecision(18, 2);
            e.Property(x => x.NominaDeducciones).HasPrecision(18, 2);
            e.Property(x => x.PagoMontoMxn).HasPrecision(18, 2);
            e.Property(x => x.PagoIvaTrasladadoMxn).HasPrecision(18, 2);
            // PagoMoneda allows 6 characters, while Moneda further down allows 3. Each limit
            // applies only to its own column.
            e.Property(x => x.PagoMoneda).HasMaxLength(6);
            e.Property(x => x.PagoTipoCambio).HasPrecision(18, 6);
            e.Property(x => x.PagoSubtotal).HasPrecision(18, 2);
            e.Property(x => x.PagoTrasladados).HasPrecision(18, 2);
            e.Property(x => x.PagoRetenidos).HasPrecision(18, 2);
            e.Property(x => x.PagoMonto).HasPrecision(18, 2);
            e.Property(x => x.PagoSubtotalMxn).HasPrecision(18, 2);
            e.Property(x => x.PagoTrasladadosMxn).HasPrecision(18, 2);
            e.Property(x => x.PagoRetenidosMxn).HasPrecision(18, 2);
            e.Property(x => x.CombustibleSubtotal).HasPrecision(18, 2);
            e.Property(x => x.CombustibleIva).HasPrecision(18, 2);
            e.Property(x => x.CombustibleTotal).HasPrecision(18, 2);
            e.Property(x => x.FormaPago).HasMaxLength(2);
            e.Property(x => x.MetodoPago).HasMaxLength(3);
            e.Property(x => x.UsoCfdi).HasMaxLength(10);
            e.Property(x => x.Moneda).HasMaxLength(3);
            e.Property(x => x.NombreEmisor).HasMaxLength(254);
            e.Property(x => x.NombreReceptor).HasMaxLength(254);
            e.Property(x => x.EstatusAdd).HasMaxLength(50);
            e.Property(x => x.Serie).HasMaxLength(25);
            e.Property(x => x.Folio).HasMaxLength(40);
            e.Property(x => x.RegimenFiscalEmisor).HasMaxLength(3);
            e.Property(x => x.RegimenFiscalReceptor).HasMaxLength(3);
            // The same UUID may be stored once per company. A document saved under two companies
            // gives two rows, but saving it a second time under the same company fails. EmpresaId
            // leads the key, so this index also serves lookups by company alone.
            e.HasIndex(x => new { x.EmpresaId, x.Uuid }).IsUnique();
            // Estado gets a plain, non-unique index, so any number of rows may share a state.
            e.HasIndex(x => x.Estado);

            // No OnDelete is given for this relationship or the LoteDescarga one below, so EF
            // Core's convention decides the delete behavior from whether the foreign key is
            // required.
            e.HasOne(x => x.Empresa)
                .WithMany()
                .HasForeignKey(x => x.EmpresaId);

            // WithMany() with no argument means LoteDescarga has no navigation collection back to
            // its downloaded documents.
            e.HasOne(x => x.LoteDescarga)
                .WithMany()
                .HasForeignKey(x => x.LoteDescargaId);
        });

        // The explicit ToTable keeps the table name fixed even if a DbSet property for this type
        // is renamed.
        modelo.Entity<CfdiImpuesto>(e =>
        {
            e.ToTable("CfdiImpuestos");
            e.Property(x => x.Impuesto).HasMaxLength(3).IsRequired();
            e.Property(x => x.TipoFactor).HasMaxLength(6);
            // TasaOCuota keeps six decimals, for example 0.160000, while Base and Importe round at
            // two.
            e.Property(x => x.TasaOCuota).HasPrecision(18, 6);
            e.Property(x => x.BaseMxn).HasPrecision(18, 2);
            e.Property(x => x.ImporteMxn).HasPrecision(18, 2);
            e.Property(x => x.Importe).HasPrecision(18, 2);
            e.Property(x => x.Base).HasPrecision(18, 2);
            e.Property(x => x.Moneda).HasMaxLength(3);

            // Deleting a CfdiDescargado removes its tax rows in the database. The CFDI's Impuestos
            // collection is the other side of this link.
            e.HasOne(x => x.Cfdi)
                .WithMany(c => c.Impuestos)
                .HasForeignKey(x => x.CfdiDescargadoId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelo.Entity<CfdiRelacion>(e =>
        {
            e.ToTable("CfdiRelaciones");
            e.Property(x => x.UuidRelacionado).HasMaxLength(36).IsRequired();
            e.Property(x => x.TipoRelacion).HasMaxLength(2);
            e.Property(x => x.FormaPagoPago).HasMaxLength(2);
            e.Property(x => x.MonedaDocumento).HasMaxLength(3);
            e.Property(x => x.ImportePagado).HasPrecision(18, 2);
            e.Property(x => x.SaldoAnterior).HasPrecision(18, 2);
            e.Property(x => x.SaldoInsoluto).HasPrecision(18, 2);
            e.Property(x => x.EquivalenciaDR).HasPrecision(18, 6);
            e.Property(x => x.ObjetoImpDR).HasMaxLength(2);
            e.Property(x => x.TipoCambioPago).HasPrecision(18, 6);
            // Non-unique index: several relations may name the same related UUID. The index speeds
            // up finding every document that points at a given one.
            e.HasIndex(x => x.UuidRelacionado);

            // Cascade again, so deleting a CFDI also removes its relation rows, and through them
            // the ImpuestosDR rows configured next.
            e.HasOne(x => x.Cfdi)
                .WithMany(c => c.Relaciones)
                .HasForeignKey(x => x.CfdiDescargadoId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelo.Entity<CfdiImpuestoDR>(e =>
        {
            e.ToTable("CfdiImpuestosDR");
            e.Property(x => x.Impuesto).HasMaxLength(3).IsRequired();
            e.Property(x => x.TipoFactor).HasMaxLength(10);
            e.Property(x => x.TasaOCuota).HasPrecision(18, 6);
            // BaseDR and ImporteDR keep six decimals, while the Mxn columns below keep two. Both
            // sets of values are stored side by side on the same row.
            e.Property(x => x.BaseDR).HasPrecision(18, 6);
            e.Property(x => x.ImporteDR).HasPrecision(18, 6);
            e.Property(x => x.BaseMxn).HasPrecision(18, 2);
            e.Property(x => x.ImporteMxn).HasPrecision(18, 2);

            // Deleting a CFDI cascades two levels: first to CfdiRelacion, then from each relation
            // to its CfdiImpuestoDR rows.
            e.HasOne(x => x.Relacion)
                .WithMany(r => r.ImpuestosDR)
                .HasForeignKey(x => x.CfdiRelacionId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        // The mapping of LoteDescarga and LoteRetenciones is delegated to AccesoNasMapeo methods,
        // passed as configuration callbacks with the same signature as the inline lambdas.
        modelo.Entity<LoteDescarga>(AccesoNasMapeo.ConfigurarLoteDescarga);
        modelo.Entity<LoteRetenciones>(AccesoNasMapeo.ConfigurarLoteRetenciones);

        modelo.Entity<RetencionDescargada>(e =>
        {
            e.ToTable("RetencionesDescargadas");
            e.Property(x => x.Uuid).HasMaxLength(36).IsRequired();
            e.Property(x => x.RfcEmisor).HasMaxLength(13).IsRequired();
            e.Property(x => x.RfcReceptor).HasMaxLength(13).IsRequired();
            e.Property(x => x.NumRegIdTribReceptor).HasMaxLength(40);
            e.Property(x => x.NombreEmisor).HasMaxLength(300);
            e.Property(x => x.NombreReceptor).HasMaxLength(300);
            e.Property(x => x.CveRetenc).HasMaxLength(5).IsRequired();
            e.Property(x => x.DescRetenc).HasMaxLength(100);
            // Complementos is required, so an empty string is accepted but null is not.
            e.Property(x => x.Complementos).HasMaxLength(300).IsRequired();
            e.Property(x => x.RutaArchivo).HasMaxLength(400).IsRequired();
            e.Property(x => x.GuidDocumentAdd).HasMaxLength(40);
            // EF Core does not trim strings to a declared length. An error text longer than 4000
            // characters reaches the database unchanged unless the caller shortens it first.
            e.Property(x => x.UltimoError).HasMaxLength(4000);
            // The four amount columns are listed with nameof. Renaming one of these properties
            // breaks the build here instead of silently leaving a column without precision.
            foreach (var prop in new[] { nameof(RetencionDescargada.MontoTotalOperacion),
                nameof(RetencionDescargada.MontoTotalGravado), nameof(RetencionDescargada.MontoTotalExento),
                nameof(RetencionDescargada.MontoTotalRetenido) })
            {
                // These retention totals keep six decimals, unlike the two-decimal amounts on
                // CfdiDescargado.
                e.Property(prop).HasPrecision(18, 6);
            }
            // As with CfdiDescargado, a retention UUID is unique within a company but may repeat
            // across companies.
            e.HasIndex(x => new { x.EmpresaId, x.Uuid }).IsUnique();
            // EmpresaId leads this index, so date-range queries within one company can use it.
            e.HasIndex(x => new { x.EmpresaId, x.FechaExpedicion });

            // Restrict means a company that still has retention rows cannot be deleted until those
            // rows are removed.
            e.HasOne(x => x.Empresa)
                .WithMany()
                .HasForeignKey(x => x.EmpresaId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelo.Entity<LogEvento>(e =>
        {
            // Mensaje is required and capped at 4000 characters. Longer log text has to be cut
            // before it is saved.
            e.Property(x => x.Mensaje).HasMaxLength(4000).IsRequired();
            e.HasIndex(x => x.TimestampUtc);
            // The (EmpresaId, Tipo) index serves per-company filtering by event type, and the
            // TimestampUtc index serves time-ordered reads.
            e.HasIndex(x => new { x.EmpresaId, x.Tipo });
        });

        modelo.Entity<Usuario>(e =>
        {
            e.Property(x => x.NombreUsuario).HasMaxLength(100).IsRequired();
            e.Property(x => x.PasswordHash).HasMaxLength(500).IsRequired();
            // Usernames are unique. Whether two names differing only in letter case collide
            // depends on the column's collation.
            e.HasIndex(x => x.NombreUsuario).IsUnique();

            // Deleting the company a user has as default clears EmpresaPredeterminadaId instead of
            // blocking the delete. This needs the foreign key to be nullable.
            e.HasOne(x => x.EmpresaPredeterminada)
                .WithMany()
                .HasForeignKey(x => x.EmpresaPredeterminadaId)
                .OnDelete(DeleteBehavior.SetNull);

            // NombreParaMostrar exists only on the in-memory object. A LINQ query that filters or
            // sorts on it cannot be translated to SQL and fails.
            e.Ignore(x => x.NombreParaMostrar);

            // The sentinel makes EF Core treat a Rol equal to default(RolUsuario) as unset. On
            // insert such a user gets the database default Administrador instead of that value.
            e.Property(x => x.Rol)
                .HasDefaultValue(RolUsuario.Administrador)
                .HasSentinel(default(RolUsuario));

            // The column name differs from the property name. Renaming PuedeConectarIa in code
            // leaves the existing column name as written here.
            e.Property(x => x.PuedeConectarIa).HasColumnName("PuedeConectarClaude");

            e.Property(x => x.Nombre).HasMaxLength(100);
            e.Property(x => x.Apellidos).HasMaxLength(100);
            e.Property(x => x.Puesto).HasMaxLength(100);
            e.Property(x => x.Correo).HasMaxLength(254);
            e.Property(x => x.Telefono).HasMaxLength(30);
            // The filter leaves null addresses out of the index, so any number of users may have
            // no email, while each non-null address can belong to only one user.
            e.HasIndex(x => x.Correo).IsUnique().HasFilter("[Correo] IS NOT NULL");

            // Deleting a team sets EquipoId to null on its members instead of blocking the delete.
            // Miembros on Equipo is the inverse collection.
            e.HasOne(x => x.Equipo)
                .WithMany(q => q.Miembros)
                .HasForeignKey(x => x.EquipoId)
                .OnDelete(DeleteBehavior.SetNull);

            e.Property(x => x.SecretoTotp).HasMaxLength(512);
        });

        modelo.Entity<CodigoRecuperacion>(e =>
        {
            // Recovery codes are stored by Hash, up to 500 characters. They are removed together
            // with their user by the cascade below.
            e.Property(x => x.Hash).HasMaxLength(500).IsRequired();

            e.HasOne(x => x.Usuario)
                .WithMany()
                .HasForeignKey(x => x.UsuarioId)
                .OnDelete(DeleteBehavior.Cascade);

            // Non-unique index on UsuarioId, so one user can hold many codes and they can be
            // fetched quickly.
            e.HasIndex(x => x.UsuarioId);
        });

        modelo.Entity<Equipo>(e =>
        {
            e.Property(x => x.Nombre).HasMaxLength(100).IsRequired();
            // Team names are unique across the whole installation.
            e.HasIndex(x => x.Nombre).IsUnique();
            // The unique SupervisorId index lets a user supervise at most one team.
            e.HasIndex(x => x.SupervisorId).IsUnique();

            // Usuario points to Equipo through EquipoId and Equipo points back to Usuario through
            // SupervisorId. Restrict here means a supervisor cannot be deleted while leading a
            // team.
            e.HasOne(x => x.Supervisor)
                .WithMany()
                .HasForeignKey(x => x.SupervisorId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        // EmpresaApoyo is mapped by AccesoNasMapeo.ConfigurarEmpresaApoyo.
        modelo.Entity<EmpresaApoyo>(AccesoNasMapeo.ConfigurarEmpresaApoyo);

        modelo.Entity<PerfilFiscalEmpresa>(e =>
        {
            e.ToTable("PerfilesFiscalesEmpresa");
            e.Property(x => x.NombreRepresentante).HasMaxLength(200);
            // The date column type drops the time of day, so FechaConstitucion comes back at
            // midnight.
            e.Property(x => x.FechaConstitucion).HasColumnType("date");
            e.Property(x => x.NumeroEscritura).HasMaxLength(50);
            e.Property(x => x.Notaria).HasMaxLength(200);
            e.Property(x => x.RegistroEstatal).HasMaxLength(50);
            e.Property(x => x.ClaveInfonavit).HasMaxLength(50);
            e.Property(x => x.CorreoContacto).HasMaxLength(200);
            e.Property(x => x.TelefonoContacto).HasMaxLength(30);
            // The unique EmpresaId index limits each company to at most one fiscal profile, and
            // the cascade below deletes that profile along with the company.
            e.HasIndex(x => x.EmpresaId).IsUnique();
            e.HasOne(x => x.Empresa)
                .WithMany()
                .HasForeignKey(x => x.EmpresaId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelo.Entity<ConfiguracionJob>(e =>
        {
            e.HasKey(x => x.Id);
            // The key is never generated by the database. Code must assign Id before inserting,
            // and a second row with the same Id fails.
            e.Property(x => x.Id).ValueGeneratedNever();
            // When EstructuraNombreArchivo is left out on insert, the database fills it with
            // "Uuid".
            e.Property(x => x.EstructuraNombreArchivo).HasMaxLength(200).HasDefaultValue("Uuid").IsRequired();
            // The default address is part of the model. Changing it affects only rows inserted
            // later without a value; existing rows keep what they hold.
            e.Property(x => x.UrlListaEfos).HasMaxLength(500).IsRequired()
                .HasDefaultValue("https://wu1agsprosta001.blob.core.windows.net/agsc-publicaciones/Datos_abiertos/Documents_AGAFF/Listado_completo_69-B.csv");
            e.Property(x => x.CorreoServidor).HasMaxLength(255);
            e.Property(x => x.CorreoUsuario).HasMaxLength(255);
            e.Property(x => x.CorreoRemitente).HasMaxLength(320);
            e.Property(x => x.UrlPublica).HasMaxLength(500);
        });

        modelo.Entity<EnvioAviso>(e =>
        {
            e.ToTable("EnviosAviso");
            e.Property(x => x.Error).HasMaxLength(1000);
            e.HasOne(x => x.Usuario)
                .WithMany()
                .HasForeignKey(x => x.UsuarioId)
                .OnDelete(DeleteBehavior.Cascade);
            // The filter takes rows whose Tipo is 3 out of the index, so that type may repeat for
            // the same user and date. For any other Tipo, a user has at most one row per Fecha.
            e.HasIndex(x => new { x.UsuarioId, x.Fecha, x.Tipo })
                .IsUnique()
                .HasFilter("[Tipo] <> 3");
            // Separate index on CreadoUtc for reading sends in creation order.
            e.HasIndex(x => x.CreadoUtc);
        });

        modelo.Entity<PreferenciaTabla>(e =>
        {
            e.ToTable("PreferenciasTabla");
            // Pagina and Vista are both required, capped at 50 characters each.
            e.Property(x => x.Pagina).HasMaxLength(50).IsRequired();
            e.Property(x => x.Vista).HasMaxLength(50).IsRequired();
            // Column choices are kept as strings of up to 1000 characters. Longer selections must
            // be cut before saving.
            e.Property(x => x.ColumnasExtra).HasMaxLength(1000);
            e.Property(x => x.ColumnasOcultas).HasMaxLength(1000);
            e.Property(x => x.Orden).HasMaxLength(40);
            e.HasOne(x => x.Usuario)
                .WithMany()
                .HasForeignKey(x => x.UsuarioId)
                .OnDelete(DeleteBehavior.Cascade);
            // One preference row per user and page. Vista is not part of the key, so a user keeps
            // a single stored view per page.
            e.HasIndex(x => new { x.UsuarioId, x.Pagina }).IsUnique();
        });

        modelo.Entity<RegistroEfos>(e =>
        {
            e.ToTable("Efos");
            e.Property(x => x.Rfc).HasMaxLength(13).IsRequired();
            // Rfc is unique in this list, so refreshing the list must update existing rows instead
            // of inserting duplicates.
            e.HasIndex(x => x.Rfc).IsUnique();
            e.Property(x => x.Nombre).HasMaxLength(1000).IsRequired();
            // The eight document-reference columns share one 300-character limit, applied through
            // nameof in a loop.
            foreach (var prop in new[] {
                nameof(RegistroEfos.PresuntoOficioSat), nameof(RegistroEfos.PresuntoOficioDof),
                nameof(RegistroEfos.DesvirtuadoOficioSat), nameof(RegistroEfos.DesvirtuadoOficioDof),
                nameof(RegistroEfos.DefinitivoOficioSat), nameof(RegistroEfos.DefinitivoOficioDof),
                nameof(RegistroEfos.SentenciaOficioSat), nameof(RegistroEfos.SentenciaOficioDof) })
            {
                e.Property(prop).HasMaxLength(300);
            }
        });

        modelo.Entity<ActualizacionEfos>(e =>
        {
            e.ToTable("ActualizacionesEfos");
            e.Property(x => x.Error).HasMaxLength(1000);
            // FechaUtc is indexed so the latest update can be read without a scan.
            e.HasIndex(x => x.FechaUtc);
        });

        modelo.Entity<ArchivoAlmacen>(e =>
        {
            e.ToTable("ArchivosAlmacen");
            // Carpeta holds at most 12 characters and is required.
            e.Property(x => x.Carpeta).HasMaxLength(12).IsRequired();
            e.Property(x => x.RutaRelativa).HasMaxLength(400).IsRequired();
            // A fixed-length 64-character column matches a SHA-256 digest written as hexadecimal.
            // Shorter values are padded by the database.
            e.Property(x => x.HuellaSha256).HasMaxLength(64).IsFixedLength().IsRequired();
            // No two rows may point at the same relative path.
            e.HasIndex(x => x.RutaRelativa).IsUnique();
            e.HasIndex(x => new { x.EmpresaId, x.Tipo, x.Carpeta });
            e.HasIndex(x => x.BorradoPorPlazoUtc);
            // The hash index is not unique, so identical content stored under two paths gives two
            // rows with the same HuellaSha256.
            e.HasIndex(x => x.HuellaSha256);

            // NoAction makes the database refuse to delete a company while its stored files still
            // reference it. The code must remove or reassign those rows first.
            e.HasOne(x => x.Empresa)
                .WithMany()
                .HasForeignKey(x => x.EmpresaId)
                .OnDelete(DeleteBehavior.NoAction);
        });

        modelo.Entity<FaltanteAlmacenEmpresa>(e =>
        {
            e.ToTable("FaltantesAlmacenEmpresa");
            // At most one row per company, and the cascade below removes it together with the
            // company.
            e.HasIndex(x => x.EmpresaId).IsUnique();

            e.HasOne(x => x.Empresa)
                .WithMany()
                .HasForeignKey(x => x.EmpresaId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelo.Entity<RespaldoManual>(e =>
        {
            e.ToTable("RespaldosManuales");
            // SolicitadoPor is required, capped at 100 characters.
            e.Property(x => x.SolicitadoPor).HasMaxLength(100).IsRequired();
            e.Property(x => x.Paso).HasMaxLength(100);
            e.Property(x => x.ArchivoBase).HasMaxLength(200);
            e.Property(x => x.ArchivoAlmacen).HasMaxLength(200);
            e.Property(x => x.Error).HasMaxLength(1000);
            e.Property(x => x.Motivo).HasMaxLength(200);
            // Manual backups are indexed by request time for chronological listing.
            e.HasIndex(x => x.SolicitadoUtc);
        });

        modelo.Entity<EmpresaBaseContable>(e =>
        {
            e.ToTable("EmpresasBasesContables");
            e.Property(x => x.Alias).HasMaxLength(128).IsRequired();
            e.Property(x => x.GuidDslRegistrado).HasMaxLength(100);
            e.Property(x => x.RfcRegistrado).HasMaxLength(13);
            e.Property(x => x.GuidDslVisto).HasMaxLength(100);
            // Alias is unique across all companies, not just within one, so two companies cannot
            // link bases with the same alias.
            e.HasIndex(x => x.Alias).IsUnique();
            // a lo sumo una base propia (EsDelAdd) por empresa
            e.HasIndex(x => x.EmpresaId).IsUnique().HasFilter("[EsDelAdd] = 1");

            // BasesLigadas on Empresa is the inverse collection. Deleting a company deletes its
            // linked bases.
            e.HasOne(x => x.Empresa)
                .WithMany(x => x.BasesLigadas)
                .HasForeignKey(x => x.EmpresaId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelo.Entity<RevalidacionContable>(e =>
        {
            e.ToTable("RevalidacionesContables");
            // Motivo is required, up to 200 characters. The row is deleted together with its
            // company.
            e.Property(x => x.Motivo).HasMaxLength(200).IsRequired();

            e.HasOne(x => x.Empresa)
                .WithMany()
                .HasForeignKey(x => x.EmpresaId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelo.Entity<GeneracionPoliza>(e =>
        {
            e.ToTable("GeneracionesPolizas");
            e.Property(x => x.Base).HasMaxLength(128).IsRequired();
            // The (EmpresaId, FechaUtc) index serves per-company history in date order.
            e.HasIndex(x => new { x.EmpresaId, x.FechaUtc });

            e.HasOne(x => x.Empresa)
                .WithMany()
                .HasForeignKey(x => x.EmpresaId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelo.Entity<GeneracionPolizaCfdi>(e =>
        {
            e.ToTable("GeneracionesPolizasCfdi");
            e.Property(x => x.Uuid).HasMaxLength(36).IsRequired();
            // Non-unique index, so the same UUID can appear in several policy generations.
            e.HasIndex(x => x.Uuid);

            // Deleting a generation removes its UUID rows. Cfdis on GeneracionPoliza is the
            // inverse collection.
            e.HasOne(x => x.Generacion)
                .WithMany(g => g.Cfdis)
                .HasForeignKey(x => x.GeneracionId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelo.Entity<GeneracionAltas>(e =>
        {
            e.ToTable("GeneracionesAltas");
            e.Property(x => x.Base).HasMaxLength(128).IsRequired();
            // Paso is required and capped at 16 characters.
            e.Property(x => x.Paso).HasMaxLength(16).IsRequired();
            // Non-unique, so a company and base may have several generations; the index orders
            // them by date.
            e.HasIndex(x => new { x.EmpresaId, x.Base, x.FechaUtc });

            e.HasOne(x => x.Empresa)
                .WithMany()
                .HasForeignKey(x => x.EmpresaId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        // GeneracionAltasCodigo is mapped by AccesoNasMapeo.ConfigurarGeneracionAltasCodigo.
        modelo.Entity<GeneracionAltasCodigo>(AccesoNasMapeo.ConfigurarGeneracionAltasCodigo);

        modelo.Entity<ConciliacionBancaria>(e =>
        {
            e.ToTable("ConciliacionesBancarias");
            e.Property(x => x.Base).HasMaxLength(128).IsRequired();
            e.Property(x => x.CodigoCuenta).HasMaxLength(64).IsRequired();
            e.Property(x => x.SaldoInicial).HasPrecision(18, 2);
            e.Property(x => x.SaldoFinal).HasPrecision(18, 2);
            // One reconciliation per company, base, account, year and month. For example, account
            // 102 in base A for March of one year can exist once; April is a separate row.
            e.HasIndex(x => new { x.EmpresaId, x.Base, x.CodigoCuenta, x.Anio, x.Mes }).IsUnique();

            e.HasOne(x => x.Empresa)
                .WithMany()
                .HasForeignKey(x => x.EmpresaId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelo.Entity<MovimientoConciliacion>(e =>
        {
            e.ToTable("MovimientosConciliacion");
            // Movement dates are stored without time of day.
            e.Property(x => x.Fecha).HasColumnType("date");
            e.Property(x => x.Descripcion).HasMaxLength(200).IsRequired();
            e.Property(x => x.Importe).HasPrecision(18, 2);
            // Estado is free text up to 30 characters, not a numeric enum column.
            e.Property(x => x.Estado).HasMaxLength(30).IsRequired();
            // Uuids holds at most 190 characters; longer lists must be cut before saving.
            e.Property(x => x.Uuids).HasMaxLength(190);

            // Movements belong to one reconciliation and are removed with it. Movimientos is the
            // inverse collection.
            e.HasOne(x => x.Conciliacion)
                .WithMany(c => c.Movimientos)
                .HasForeignKey(x => x.ConciliacionId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelo.Entity<SolicitudEliminacionEmpresa>(e =>
        {
            e.ToTable("SolicitudesEliminacionEmpresa");
            // Rfc is kept as a column on the request row itself, capped at 13 characters.
            e.Property(x => x.Rfc).HasMaxLength(13).IsRequired();
        });

        modelo.Entity<EliminacionEmpresa>(e =>
        {
            e.ToTable("EliminacionesEmpresa");
            e.Property(x => x.Rfc).HasMaxLength(13).IsRequired();
            e.Property(x => x.RazonSocial).HasMaxLength(250).IsRequired();
            // Besides Rfc and RazonSocial, the row records ArchivoRespaldo as a path of up to 500
            // characters.
            e.Property(x => x.ArchivoRespaldo).HasMaxLength(500);
        });

        modelo.Entity<ConfiguracionHttps>(e =>
        {
            e.ToTable("ConfiguracionHttps");
            e.HasKey(x => x.Id);
            // As with ConfiguracionJob, Id must be set by the code; the database does not generate
            // it.
            e.Property(x => x.Id).ValueGeneratedNever();
            e.Property(x => x.Dominio).HasMaxLength(253);
            e.Property(x => x.Correo).HasMaxLength(254);
            e.Property(x => x.HuellaAplicada).HasMaxLength(100);
            e.Property(x => x.Emisor).HasMaxLength(300);
            e.Property(x => x.UltimoMensaje).HasMaxLength(500);
            e.Property(x => x.TsPlusArchivo).HasMaxLength(260);
            e.Property(x => x.TsPlusDominio).HasMaxLength(253);
            e.Property(x => x.TsPlusHuella).HasMaxLength(100);
            // The encrypted value may take up to 2000 characters, so its encoded form must fit in
            // that.
            e.Property(x => x.ContrasenaTsPlusCifrada).HasMaxLength(2000);
            e.Property(x => x.Puerto80Ocupado).HasMaxLength(200);
            e.Property(x => x.PuertosOcupados).HasMaxLength(500);
        });

        modelo.Entity<SolicitudCertificado>(e =>
        {
            e.ToTable("SolicitudesCertificado");
            e.Property(x => x.Dominio).HasMaxLength(253);
            e.Property(x => x.Correo).HasMaxLength(254);
            e.Property(x => x.SolicitadaPor).HasMaxLength(100).IsRequired();
            e.Property(x => x.Mensaje).HasMaxLength(500);
            // AtendidaUtc is indexed so pending and handled requests can be told apart quickly.
            e.HasIndex(x => x.AtendidaUtc);
        });

        modelo.Entity<ConfiguracionMcp>(e =>
        {
            e.ToTable("ConfiguracionMcp");
            e.HasKey(x => x.Id);
            // Id is assigned by the code, not generated.
            e.Property(x => x.Id).ValueGeneratedNever();
            e.Property(x => x.UrlPublica).HasMaxLength(300);
        });

        modelo.Entity<TokenPersonalMcp>(e =>
        {
            e.ToTable("TokensPersonalesMcp");
            e.Property(x => x.Nombre).HasMaxLength(100).IsRequired();
            e.Property(x => x.HuellaSha256).HasMaxLength(64).IsRequired();
            // A token row is found by its hash, and the unique index keeps two tokens from sharing
            // one. This column is not declared fixed-length, unlike ArchivoAlmacen.HuellaSha256.
            e.HasIndex(x => x.HuellaSha256).IsUnique();
            e.HasIndex(x => x.UsuarioId);

            // A user's personal tokens are deleted together with the user.
            e.HasOne(x => x.Usuario)
                .WithMany()
                .HasForeignKey(x => x.UsuarioId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelo.Entity<RegistroBitacoraMcp>(e =>
        {
            e.ToTable("BitacoraMcp");
            e.Property(x => x.NombreUsuario).HasMaxLength(100);
            e.Property(x => x.Herramienta).HasMaxLength(100).IsRequired();
            // Plataforma is stored as the enum member's name, up to 20 characters. Renaming an
            // enum member leaves old rows holding a name that no longer parses.
            e.Property(x => x.Plataforma).HasConversion<string>().HasMaxLength(20);
            e.HasIndex(x => x.FechaUtc);
            // The (UsuarioId, FechaUtc) index serves each user's log in date order, alongside the
            // global FechaUtc index.
            e.HasIndex(x => new { x.UsuarioId, x.FechaUtc });
        });

        modelo.Entity<AvisoPlataformaMcp>(e =>
        {
            e.ToTable("AvisosPlataformaMcp");
            // Same text storage for Plataforma as in BitacoraMcp, but required here.
            e.Property(x => x.Plataforma).HasConversion<string>().HasMaxLength(20).IsRequired();
            e.Property(x => x.NombreUsuario).HasMaxLength(100);
            e.HasIndex(x => x.FechaUtc);
        });

        modelo.Entity<FallaMigracionAlmacen>(e =>
        {
            e.ToTable("FallasMigracionAlmacen");
            e.Property(x => x.TablaOrigen).HasMaxLength(60).IsRequired();
            e.Property(x => x.Motivo).HasMaxLength(1000).IsRequired();
            // One failure row per source table and source id. Recording a second failure for the
            // same source row must update the existing row.
            e.HasIndex(x => new { x.TablaOrigen, x.IdOrigen }).IsUnique();
        });

        modelo.Entity<EstadoMigracionAlmacen>(e =>
        {
            e.ToTable("EstadoMigracionAlmacen");
            // No HasKey call: the key follows the Id convention, with values assigned by the code.
            e.Property(x => x.Id).ValueGeneratedNever();
            e.Property(x => x.UltimoMotivoFalla).HasMaxLength(1000);
        });

        modelo.Entity<FallaVaciadoAlmacen>(e =>
        {
            e.ToTable("FallasVaciadoAlmacen");
            e.Property(x => x.TablaOrigen).HasMaxLength(64).IsRequired();
            e.Property(x => x.RutaRelativa).HasMaxLength(500);
            e.Property(x => x.Carpeta).HasMaxLength(20);
            e.Property(x => x.Motivo).HasMaxLength(1000).IsRequired();
            // Unlike FallaMigracionAlmacen, the (TablaOrigen, IdOrigen) index is not unique here,
            // so one source row may log several failures.
            e.HasIndex(x => new { x.TablaOrigen, x.IdOrigen });
            // Rows without a path are left out of the index. A non-null path may be recorded only
            // once.
            e.HasIndex(x => x.RutaRelativa).IsUnique().HasFilter("[RutaRelativa] IS NOT NULL");
        });

        modelo.Entity<ConstanciaFiscal>(e =>
        {
            // PdfPorGuardar lives only on the in-memory object. It is never written to or read
            // from the database.
            e.Ignore(x => x.PdfPorGuardar);
        });

        modelo.Entity<OpinionCumplimiento>(e =>
        {
            e.Ignore(x => x.PdfPorGuardar);
        });

        modelo.Entity<DocumentoDeclaracion>(e =>
        {
            e.Ignore(x => x.PdfPorGuardar);
        });

        modelo.Entity<AcuseContabilidad>(e =>
        {
            e.Ignore(x => x.PdfPorGuardar);
        });

        // The same in-memory-only treatment applies to VisorNominaAnual's pending detail file and,
        // below, to the three files of NotificacionBuzon.
        modelo.Entity<VisorNominaAnual>(e =>
        {
            e.Ignore(x => x.PdfDetalleMensualPorGuardar);
        });

        modelo.Entity<NotificacionBuzon>(e =>
        {
            e.Ignore(x => x.PdfAvisoPorGuardar);
            e.Ignore(x => x.PdfActoPorGuardar);
            e.Ignore(x => x.PdfAcusePorGuardar);
        });

        // This second block configures the same ConstanciaFiscal entity as the Ignore block above.
        // EF Core adds both sets of settings to one entity type.
        modelo.Entity<ConstanciaFiscal>(e =>
        {
            e.HasOne(x => x.Archivo)
                .WithMany()
                .HasForeignKey(x => x.ArchivoId)
                .OnDelete(DeleteBehavior.NoAction);
            // The (EmpresaId, DescargadaUtc) index serves reading a company's certificates by
            // download date.
            e.HasIndex(x => new { x.EmpresaId, x.DescargadaUtc });

            e.HasOne(x => x.Empresa)
                .WithMany()
                .HasForeignKey(x => x.EmpresaId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        // PrimeraDescargaPortal is mapped by AccesoNasMapeo.ConfigurarPrimeraDescargaPortal.
        modelo.Entity<DescargaXML.Core.PortalSat.PrimeraDescargaPortal>(AccesoNasMapeo.ConfigurarPrimeraDescargaPortal);

        modelo.Entity<IntentoPortalSat>(e =>
        {
            e.ToTable("IntentosPortalSat");
            e.Property(x => x.Mensaje).HasMaxLength(1000);
            // When TipoDocumento is left at its CLR default on insert, the database writes
            // Constancia.
            e.Property(x => x.TipoDocumento).HasDefaultValue(TipoDocumentoPortalSat.Constancia);
            e.HasIndex(x => new { x.EmpresaId, x.CreadoUtc });
            // EmpresaId leads both indexes. The four-column one serves queries that narrow by
            // document type and origin before ordering by creation time.
            e.HasIndex(x => new { x.EmpresaId, x.TipoDocumento, x.Origen, x.CreadoUtc });

            e.HasOne(x => x.Empresa)
                .WithMany()
                .HasForeignKey(x => x.EmpresaId)
                .OnDelete(DeleteBehavior.Cascade);
            // NoAction: a certificate or opinion still referenced by an attempt cannot be deleted
            // until the attempt drops the reference.
            e.HasOne(x => x.ConstanciaFiscal)
                .WithMany()
                .HasForeignKey(x => x.ConstanciaFiscalId)
                .OnDelete(DeleteBehavior.NoAction);
            e.HasOne(x => x.OpinionCumplimiento)
                .WithMany()
                .HasForeignKey(x => x.OpinionCumplimientoId)
                .OnDelete(DeleteBehavior.NoAction);
        });

        modelo.Entity<OpinionCumplimiento>(e =>
        {
            e.HasOne(x => x.Archivo)
                .WithMany()
                .HasForeignKey(x => x.ArchivoId)
                .OnDelete(DeleteBehavior.NoAction);
            e.Property(x => x.EstatusSat).HasMaxLength(10).IsRequired();
            e.Property(x => x.ValorSat).HasMaxLength(100).IsRequired();
            e.Property(x => x.Folio).HasMaxLength(50);
            // At most one opinion per company, institution, month and Sentido.
            e.HasIndex(x => new { x.EmpresaId, x.Institucion, x.Mes, x.Sentido }).IsUnique();

            e.HasOne(x => x.Empresa)
                .WithMany()
                .HasForeignKey(x => x.EmpresaId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelo.Entity<DeclaracionSat>(e =>
        {
            e.ToTable("DeclaracionesSat");
            e.Property(x => x.NumeroOperacion).HasMaxLength(30).IsRequired();
            e.Property(x => x.TipoDeclaracion).HasMaxLength(50).IsRequired();
            e.Property(x => x.LineaCaptura).HasMaxLength(40);
            e.Property(x => x.EstatusSat).HasMaxLength(30);
            e.Property(x => x.AvisoDocumentos).HasMaxLength(300);
            e.Property(x => x.IngresosMotivo).HasMaxLength(300);
            e.Property(x => x.ImporteACargo).HasPrecision(18, 2);
            // The operation number is unique per company and Familia, so saving the same
            // declaration again must update rather than insert.
            e.HasIndex(x => new { x.EmpresaId, x.Familia, x.NumeroOperacion }).IsUnique();
            // Non-unique index for listing declarations by exercise and period within a family.
            e.HasIndex(x => new { x.EmpresaId, x.Familia, x.Ejercicio, x.Periodo });

            e.HasOne(x => x.Empresa)
                .WithMany()
                .HasForeignKey(x => x.EmpresaId)
                .OnDelete(DeleteBehavior.Cascade);
            // Deleting a declaration deletes its documents and income lines through these two
            // cascades.
            e.HasMany(x => x.Documentos)
                .WithOne(x => x.DeclaracionSat)
                .HasForeignKey(x => x.DeclaracionSatId)
                .OnDelete(DeleteBehavior.Cascade);
            e.HasMany(x => x.Ingresos)
                .WithOne(x => x.DeclaracionSat)
                .HasForeignKey(x => x.DeclaracionSatId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelo.Entity<DocumentoDeclaracion>(e =>
        {
            e.ToTable("DocumentosDeclaracion");
            e.HasOne(x => x.Archivo)
                .WithMany()
                .HasForeignKey(x => x.ArchivoId)
                .OnDelete(DeleteBehavior.NoAction);
            // At most one document of each TipoDocumento per declaration.
            e.HasIndex(x => new { x.DeclaracionSatId, x.TipoDocumento }).IsUnique();
        });

        modelo.Entity<IngresoDeclaracion>(e =>
        {
            e.ToTable("IngresosDeclaracion");
            e.Property(x => x.Concepto).HasMaxLength(300).IsRequired();
            e.Property(x => x.Importe).HasPrecision(18, 2);
            // Income lines of a declaration are ordered by Orden, and each position may be used
            // only once.
            e.HasIndex(x => new { x.DeclaracionSatId, x.Orden }).IsUnique();
        });

        modelo.Entity<EnvioContabilidad>(e =>
        {
            e.ToTable("EnviosContabilidad");
            e.Property(x => x.Folio).HasMaxLength(30).IsRequired();
            e.Property(x => x.Motivo).HasMaxLength(60).IsRequired();
            // TipoEnvio holds a single character.
            e.Property(x => x.TipoEnvio).HasMaxLength(1);
            e.Property(x => x.NombreArchivo).HasMaxLength(120).IsRequired();
            e.Property(x => x.EstatusTexto).HasMaxLength(60);
            // The folio is unique per company, and deleting a submission removes its
            // acknowledgements through the cascade below.
            e.HasIndex(x => new { x.EmpresaId, x.Folio }).IsUnique();

            e.HasOne(x => x.Empresa)
                .WithMany()
                .HasForeignKey(x => x.EmpresaId)
                .OnDelete(DeleteBehavior.Cascade);
            e.HasMany(x => x.Acuses)
                .WithOne(x => x.Envio)
                .HasForeignKey(x => x.EnvioContabilidadId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelo.Entity<AcuseContabilidad>(e =>
        {
            e.ToTable("AcusesContabilidad");
            e.HasOne(x => x.Archivo)
                .WithMany()
                .HasForeignKey(x => x.ArchivoId)
                .OnDelete(DeleteBehavior.NoAction);
            // At most one acknowledgement of each Tipo per submission. ArchivoId uses NoAction, so
            // a referenced file cannot be deleted first.
            e.HasIndex(x => new { x.EnvioContabilidadId, x.Tipo }).IsUnique();
        });

        modelo.Entity<VisorFactura>(e =>
        {
            e.ToTable("VisorFacturas");
            e.Property(x => x.TipoComprobante).HasMaxLength(1).IsRequired();
            e.Property(x => x.RegimenFiscal).HasMaxLength(20).IsRequired();
            e.Property(x => x.MetodoPago).HasMaxLength(20).IsRequired();
            e.Property(x => x.GrupoFormaPago).HasMaxLength(20).IsRequired();
            e.Property(x => x.GrupoUso).HasMaxLength(20).IsRequired();
            e.Property(x => x.MarcaPodebi).HasMaxLength(20).IsRequired();
            e.Property(x => x.MarcaDecreto).HasMaxLength(20).IsRequired();
            // These twenty amount columns get an explicit decimal(18,2) column type by name, which
            // has the same effect as HasPrecision(18, 2) but is written as provider text.
            foreach (var prop in new[]
            {
                nameof(VisorFactura.SubTotal), nameof(VisorFactura.Descuento), nameof(VisorFactura.SubTotalNeto),
                nameof(VisorFactura.Total), nameof(VisorFactura.RetIsr), nameof(VisorFactura.RetIva),
                nameof(VisorFactura.RetIeps), nameof(VisorFactura.TrasIva),
                nameof(VisorFactura.TrasIvaTasa08), nameof(VisorFactura.TrasIvaTasa16), nameof(VisorFactura.TrasIeps),
                nameof(VisorFactura.BaseIva08), nameof(VisorFactura.BaseIva16), nameof(VisorFactura.BaseIva0),
                nameof(VisorFactura.IvaExento), nameof(VisorFactura.IvaNoObjeto), nameof(VisorFactura.BaseIeps),
                nameof(VisorFactura.ImportePagado),
                nameof(VisorFactura.BaseIvaPodebi), nameof(VisorFactura.BaseIvaDecreto)
            })
            {
                e.Property(prop).HasColumnType("decimal(18,2)");
            }
            // Non-unique, so a company can have many invoices per Ejercicio.
            e.HasIndex(x => new { x.EmpresaId, x.Ejercicio });

            // Restrict stops a company from being deleted while viewer rows still reference it.
            e.HasOne(x => x.Empresa)
                .WithMany()
                .HasForeignKey(x => x.EmpresaId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelo.Entity<VisorNominaMes>(e =>
        {
            e.ToTable("VisorNominaMeses");
            foreach (var prop in new[]
            {
                nameof(VisorNominaMes.PagosSalarios), nameof(VisorNominaMes.PagosAsimilados),
                nameof(VisorNominaMes.Subsidio), nameof(VisorNominaMes.IsrRetenido),
                nameof(VisorNominaMes.IsrEnteradoSalarios), nameof(VisorNominaMes.IsrEnteradoAsimilados)
            })
            {
                e.Property(prop).HasColumnType("decimal(18,2)");
            }
            // One monthly payroll row per company, year and month.
            e.HasIndex(x => new { x.EmpresaId, x.Ejercicio, x.Mes }).IsUnique();

            e.HasOne(x => x.Empresa)
                .WithMany()
                .HasForeignKey(x => x.EmpresaId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelo.Entity<AvisoInfonavit>(e =>
        {
            e.ToTable("AvisosInfonavit");
            e.Property(x => x.RegistroPatronal).HasMaxLength(11).IsRequired();
            e.Property(x => x.Nss).HasMaxLength(11).IsRequired();
            e.Property(x => x.NumeroCredito).HasMaxLength(10).IsRequired();
            e.Property(x => x.Folio).HasMaxLength(14).IsRequired();
            e.Property(x => x.TipoAviso).HasMaxLength(2);
            e.Property(x => x.Motivo).HasMaxLength(200).IsRequired();
            e.Property(x => x.TipoDescuento).HasMaxLength(2);
            // Valor keeps four decimals, so 0.1234 is stored exactly while a fifth decimal is
            // lost.
            e.Property(x => x.Valor).HasColumnType("decimal(18,4)");
            e.Property(x => x.NombreArchivo).HasMaxLength(260);
            e.Property(x => x.CargadoPor).HasMaxLength(100).IsRequired();
            // Folio is unique per company, while the (RegistroPatronal, Nss) index is not unique,
            // so several notices may exist for one employee.
            e.HasIndex(x => new { x.EmpresaId, x.Folio }).IsUnique();
            e.HasIndex(x => new { x.EmpresaId, x.RegistroPatronal, x.Nss });

            e.HasOne(x => x.Empresa)
                .WithMany()
                .HasForeignKey(x => x.EmpresaId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelo.Entity<ValorInfonavit>(e =>
        {
            e.ToTable("ValoresInfonavit");
            e.Property(x => x.Valor).HasColumnType("decimal(18,4)");
            // At most one value per Concepto and Desde date.
            e.HasIndex(x => new { x.Concepto, x.Desde }).IsUnique();
        });

        modelo.Entity<VisorNominaAnual>(e =>
        {
            e.ToTable("VisorNominaAnual");
            foreach (var prop in new[]
            {
                nameof(Dominio.VisorNominaAnual.TotalSalarios), nameof(Dominio.VisorNominaAnual.TotalAsimilados),
                nameof(Dominio.VisorNominaAnual.TotalExento), nameof(Dominio.VisorNominaAnual.SubsidioCausado),
                nameof(Dominio.VisorNominaAnual.SubsidioEntregado), nameof(Dominio.VisorNominaAnual.IsrRetenido),
                nameof(Dominio.VisorNominaAnual.IsrEnterado)
            })
            {
                e.Property(prop).HasColumnType("decimal(18,2)");
            }
            // One annual payroll row per company and year.
            e.HasIndex(x => new { x.EmpresaId, x.Ejercicio }).IsUnique();

            e.HasOne(x => x.Empresa)
                .WithMany()
                .HasForeignKey(x => x.EmpresaId)
                .OnDelete(DeleteBehavior.Restrict);
            // NoAction on the detail file: the file row cannot be deleted while this summary still
            // points at it.
            e.HasOne(x => x.ArchivoDetalleMensual)
                .WithMany()
                .HasForeignKey(x => x.ArchivoDetalleMensualId)
                .OnDelete(DeleteBehavior.NoAction);
        });

        modelo.Entity<NotificacionBuzon>(e =>
        {
            e.ToTable("NotificacionesBuzon");
            e.Property(x => x.Folio).HasMaxLength(30).IsRequired();
            e.Property(x => x.Autoridad).HasMaxLength(200).IsRequired();
            e.Property(x => x.Acto).HasMaxLength(300).IsRequired();
            // The folio is unique per company. Each of the three file links below uses NoAction,
            // so a referenced file has to be detached before it can be deleted.
            e.HasIndex(x => new { x.EmpresaId, x.Folio }).IsUnique();

            e.HasOne(x => x.Empresa)
                .WithMany()
                .HasForeignKey(x => x.EmpresaId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.ArchivoAviso)
                .WithMany()
                .HasForeignKey(x => x.ArchivoAvisoId)
                .OnDelete(DeleteBehavior.NoAction);
            e.HasOne(x => x.ArchivoActo)
                .WithMany()
                .HasForeignKey(x => x.ArchivoActoId)
                .OnDelete(DeleteBehavior.NoAction);
            e.HasOne(x => x.ArchivoAcuse)
                .WithMany()
                .HasForeignKey(x => x.ArchivoAcuseId)
                .OnDelete(DeleteBehavior.NoAction);
        });

        modelo.Entity<NotificacionPorAbrirBuzon>(e =>
        {
            e.ToTable("NotificacionesPorAbrirBuzon");
            e.Property(x => x.Folio).HasMaxLength(30).IsRequired();
            e.Property(x => x.Autoridad).HasMaxLength(200).IsRequired();
            e.Property(x => x.Acto).HasMaxLength(300).IsRequired();
            // Only a plain EmpresaId index here, so unlike NotificacionBuzon the same folio may
            // appear in more than one row.
            e.HasIndex(x => x.EmpresaId);

            e.HasOne(x => x.Empresa)
                .WithMany()
                .HasForeignKey(x => x.EmpresaId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelo.Entity<SolicitudCancelacionBuzon>(e =>
        {
            e.ToTable("SolicitudesCancelacionBuzon");
            e.Property(x => x.IdComunicado).HasMaxLength(30).IsRequired();
            e.Property(x => x.Uuid).HasMaxLength(36).IsRequired();
            // One cancellation request per company, communication id and UUID.
            e.HasIndex(x => new { x.EmpresaId, x.IdComunicado, x.Uuid }).IsUnique();

            e.HasOne(x => x.Empresa)
                .WithMany()
                .HasForeignKey(x => x.EmpresaId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelo.Entity<ComunicadoBuzon>(e =>
        {
            e.ToTable("ComunicadosBuzon");
            e.Property(x => x.IdComunicado).HasMaxLength(30).IsRequired();
            e.Property(x => x.Tipo).HasMaxLength(10).IsRequired();
            e.Property(x => x.Asunto).HasMaxLength(300).IsRequired();
            // Cuerpo is required but has no length cap, so the provider maps it to its unbounded
            // text type.
            e.Property(x => x.Cuerpo).IsRequired();
            // IdComunicado is unique within a company.
            e.HasIndex(x => new { x.EmpresaId, x.IdComunicado }).IsUnique();

            e.HasOne(x => x.Empresa)
                .WithMany()
                .HasForeignKey(x => x.EmpresaId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelo.Entity<ObligacionFiscal>(e =>
        {
            e.ToTable("ObligacionesFiscales");
            e.Property(x => x.Descripcion).HasMaxLength(500).IsRequired();
            e.HasIndex(x => x.EmpresaId);

            e.HasOne(x => x.Empresa)
                .WithMany()
                .HasForeignKey(x => x.EmpresaId)
                .OnDelete(DeleteBehavior.Cascade);
            // Obligations reference their source certificate with NoAction, so that certificate
            // cannot be deleted while obligations point at it, even though the company cascade
            // above would remove them.
            e.HasOne(x => x.ConstanciaFiscal)
                .WithMany()
                .HasForeignKey(x => x.ConstanciaFiscalId)
                .OnDelete(DeleteBehavior.NoAction);
        });

        modelo.Entity<RevisionValidacion>(e =>
        {
            e.ToTable("RevisionesValidacion");
            e.Property(x => x.Clave).HasMaxLength(40).IsRequired();
            e.Property(x => x.Usuario).HasMaxLength(256).IsRequired();
            e.Property(x => x.Comentario).HasMaxLength(500);
            // One review per company, Clave and CFDI, so saving a second review for the same trio
            // must update the first.
            e.HasIndex(x => new { x.EmpresaId, x.Clave, x.CfdiDescargadoId }).IsUnique();

            e.HasOne(x => x.Empresa)
                .WithMany()
                .HasForeignKey(x => x.EmpresaId)
                .OnDelete(DeleteBehavior.Cascade);
            // NoAction: a CFDI with reviews cannot be deleted until its reviews are removed.
            e.HasOne(x => x.Cfdi)
                .WithMany()
                .HasForeignKey(x => x.CfdiDescargadoId)
                .OnDelete(DeleteBehavior.NoAction);
        });

        // ValidacionDesactivada is mapped by AccesoNasMapeo.ConfigurarValidacionDesactivada.
        modelo.Entity<ValidacionDesactivada>(AccesoNasMapeo.ConfigurarValidacionDesactivada);

        modelo.Entity<RegimenConstancia>(e =>
        {
            e.ToTable("RegimenesConstancia");
            e.Property(x => x.Clave).HasMaxLength(3).IsRequired();
            e.Property(x => x.Descripcion).HasMaxLength(300).IsRequired();
            // Regimes are indexed by certificate and deleted with it.
            e.HasIndex(x => x.ConstanciaFiscalId);

            e.HasOne(x => x.ConstanciaFiscal)
                .WithMany()
                .HasForeignKey(x => x.ConstanciaFiscalId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        // PendienteCliente is mapped by AccesoNasMapeo.ConfigurarPendienteCliente.
        modelo.Entity<PendienteCliente>(AccesoNasMapeo.ConfigurarPendienteCliente);

        modelo.Entity<PendienteInstalacion>(e =>
        {
            e.ToTable("PendientesInstalacion");
            e.Property(x => x.Clave).HasMaxLength(64).IsRequired();
            e.Property(x => x.Motivo).HasMaxLength(500).IsRequired();
            e.Property(x => x.Enlace).HasMaxLength(400).IsRequired();
            e.Property(x => x.MotivoCierre).HasMaxLength(200);
            // Only rows with Estado equal to 1 take part in this uniqueness, so a (Tipo, Clave)
            // pair may repeat across rows in other states but appears at most once among rows in
            // that state.
            e.HasIndex(x => new { x.Tipo, x.Clave })
                .IsUnique()
                .HasFilter("[Estado] = 1");
        });

        modelo.Entity<ActividadPendiente>(e =>
        {
            e.ToTable("ActividadesPendiente");
            e.Property(x => x.NombreUsuario).HasMaxLength(100);
            e.Property(x => x.Texto).HasMaxLength(2000).IsRequired();
            // PendienteClienteId is indexed, but no relationship is configured in this block, so
            // any delete rule for it comes from convention or from the PendienteCliente mapping.
            e.HasIndex(x => x.PendienteClienteId);
        });

        modelo.Entity<EvaluacionPendientes>(e =>
        {
            e.ToTable("EvaluacionesPendientes");
            // The composite key replaces a surrogate Id: one row per company and Fuente, and a
            // second insert for the same pair fails.
            e.HasKey(x => new { x.EmpresaId, x.Fuente });
            e.Property(x => x.Mensaje).HasMaxLength(1000);

            e.HasOne(x => x.Empresa)
                .WithMany()
                .HasForeignKey(x => x.EmpresaId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelo.Entity<RecurrenteDespacho>(e =>
        {
            e.ToTable("RecurrentesDespacho");
            e.Property(x => x.Titulo).HasMaxLength(200).IsRequired();
            e.Property(x => x.Descripcion).HasMaxLength(500);
            // Recurring items are indexed by company and deleted with it.
            e.HasIndex(x => x.EmpresaId);

            e.HasOne(x => x.Empresa)
                .WithMany()
                .HasForeignKey(x => x.EmpresaId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelo.Entity<HoraPendiente>(e =>
        {
            e.ToTable("HorasPendiente");
            e.Property(x => x.NombreUsuario).HasMaxLength(100).IsRequired();
            e.Property(x => x.Nota).HasMaxLength(300);
            // Precision (5, 2) caps hours at 999.99; 1.5 hours is stored as 1.50.
            e.Property(x => x.Horas).HasPrecision(5, 2);
            e.HasIndex(x => x.PendienteClienteId);
            e.HasIndex(x => x.Fecha);
            // Three indexes serve lookups by pending item, by date, and by user within a date
            // range.
            e.HasIndex(x => new { x.UsuarioId, x.Fecha });
        });

        // ReglaFacilidad is mapped by AccesoNasMapeo.ConfigurarReglaFacilidad.
        modelo.Entity<DescargaXML.Core.Facilidades.ReglaFacilidad>(AccesoNasMapeo.ConfigurarReglaFacilidad);

        modelo.Entity<DescargaXML.Core.Facilidades.ExclusionObligacion>(e =>
        {
            e.ToTable("ExclusionesObligacion");
            e.Property(x => x.Nota).HasMaxLength(500);
            // At most one exclusion per company, exercise and obligation.
            e.HasIndex(x => new { x.EmpresaId, x.Ejercicio, x.Obligacion }).IsUnique();

            e.HasOne(x => x.Empresa)
                .WithMany()
                .HasForeignKey(x => x.EmpresaId)
                .OnDelete(DeleteBehavior.Cascade);
            // Restrict: a rule cannot be deleted while any exclusion still references it.
            e.HasOne(x => x.Regla)
                .WithMany()
                .HasForeignKey(x => x.ReglaFacilidadId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelo.Entity<ConfiguracionIva>(e =>
        {
            // Precision (9, 6) allows three integer digits and six decimals, so a factor such as
            // 0.854321 fits and the largest is 999.999999.
            e.Property(x => x.FactorAnual).HasPrecision(9, 6);
            e.Property(x => x.FactorCalculado).HasPrecision(9, 6);
            // One IVA configuration per company and year.
            e.HasIndex(x => new { x.EmpresaId, x.Ejercicio }).IsUnique();

            e.HasOne(x => x.Empresa)
                .WithMany()
                .HasForeignKey(x => x.EmpresaId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelo.Entity<DecisionIvaCfdi>(e =>
        {
            e.Property(x => x.Nota).HasMaxLength(500);
            e.Property(x => x.Porcentaje).HasPrecision(5, 2);
            // The unique CfdiId index allows at most one decision per CFDI, and deleting the CFDI
            // deletes the decision.
            e.HasIndex(x => x.CfdiId).IsUnique();

            e.HasOne(x => x.Cfdi)
                .WithMany()
                .HasForeignKey(x => x.CfdiId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        // DecisionIvaPago is mapped by AccesoNasMapeo.ConfigurarDecisionIvaPago.
        modelo.Entity<DecisionIvaPago>(AccesoNasMapeo.ConfigurarDecisionIvaPago);

        modelo.Entity<ConceptoPedimento>(e =>
        {
            e.Property(x => x.Pedimento).HasMaxLength(30).IsRequired();
            e.Property(x => x.Importe).HasPrecision(18, 2);
            // Each concept number appears once per CFDI. ConceptosPedimento on the CFDI is the
            // inverse collection, deleted in cascade.
            e.HasIndex(x => new { x.CfdiDescargadoId, x.NumConcepto }).IsUnique();

            e.HasOne(x => x.Cfdi)
                .WithMany(c => c.ConceptosPedimento)
                .HasForeignKey(x => x.CfdiDescargadoId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelo.Entity<CfdiConcepto>(e =>
        {
            e.ToTable("CfdiConceptos");
            e.Property(x => x.ClaveProdServ).HasMaxLength(8);
            e.Property(x => x.NoIdentificacion).HasMaxLength(100);
            e.Property(x => x.ClaveUnidad).HasMaxLength(3);
            e.Property(x => x.Unidad).HasMaxLength(20);
            e.Property(x => x.ObjetoImp).HasMaxLength(2);
            e.Property(x => x.Descripcion).HasMaxLength(1000).IsRequired();
            // Concept quantities, prices and taxes all keep six decimals, unlike the two-decimal
            // totals on CfdiDescargado.
            e.Property(x => x.Cantidad).HasPrecision(18, 6);
            e.Property(x => x.ValorUnitario).HasPrecision(18, 6);
            e.Property(x => x.Importe).HasPrecision(18, 6);
            e.Property(x => x.Descuento).HasPrecision(18, 6);
            e.Property(x => x.IvaTrasladado).HasPrecision(18, 6);
            e.Property(x => x.IepsTrasladado).HasPrecision(18, 6);
            e.Property(x => x.IsrRetenido).HasPrecision(18, 6);
            e.Property(x => x.IvaRetenido).HasPrecision(18, 6);
            e.HasIndex(x => x.CfdiDescargadoId);
            // ClaveProdServ is indexed on its own, which serves searches by product key across all
            // CFDIs.
            e.HasIndex(x => x.ClaveProdServ);

            e.HasOne(x => x.Cfdi)
                .WithMany(c => c.Conceptos)
                .HasForeignKey(x => x.CfdiDescargadoId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelo.Entity<CfdiConceptoImpuesto>(e =>
        {
            e.ToTable("CfdiConceptoImpuestos");
            e.Property(x => x.Tipo).HasMaxLength(12).IsRequired();
            e.Property(x => x.Impuesto).HasMaxLength(3).IsRequired();
            e.Property(x => x.TipoFactor).HasMaxLength(10);
            e.Property(x => x.TasaOCuota).HasPrecision(18, 6);
            e.Property(x => x.Base).HasPrecision(18, 6);
            e.Property(x => x.Importe).HasPrecision(18, 6);
            e.HasIndex(x => x.CfdiConceptoId);

            // Deleting a CFDI removes its concepts, and each concept's tax rows follow through
            // this second cascade.
            e.HasOne(x => x.CfdiConcepto)
                .WithMany(c => c.Impuestos)
                .HasForeignKey(x => x.CfdiConceptoId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelo.Entity<DecisionIvaPedimento>(e =>
        {
            e.Property(x => x.ConceptosExcluidos).HasMaxLength(200).IsRequired();
            e.Property(x => x.Porcentaje).HasPrecision(5, 2);
            // One pedimento decision per CFDI, removed with it. The (AnioAplicacion,
            // MesAplicacion) index serves reading the decisions applied to a given month.
            e.HasIndex(x => x.CfdiId).IsUnique();
            e.HasIndex(x => new { x.AnioAplicacion, x.MesAplicacion });

            e.HasOne(x => x.Cfdi)
                .WithMany()
                .HasForeignKey(x => x.CfdiId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelo.Entity<ProveedorImportacionDiot>(e =>
        {
            e.Property(x => x.NumIdFiscal).HasMaxLength(40);
            e.Property(x => x.Nombre).HasMaxLength(300);
            e.Property(x => x.Pais).HasMaxLength(3);
            e.Property(x => x.Jurisdiccion).HasMaxLength(300);
            e.Property(x => x.EfectosFiscales).HasMaxLength(2).IsRequired();
            // The unique EmpresaId index allows at most one import-supplier row per company.
            e.HasIndex(x => x.EmpresaId).IsUnique();

            e.HasOne(x => x.Empresa)
                .WithMany()
                .HasForeignKey(x => x.EmpresaId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelo.Entity<RepartoImportacionDiot>(e =>
        {
            e.Property(x => x.BaseContable).HasMaxLength(128).IsRequired();
            e.Property(x => x.CodigoProveedor).HasMaxLength(60).IsRequired();
            e.Property(x => x.Iva).HasPrecision(18, 2);
            // One IVA amount per company, month, accounting base and supplier code.
            e.HasIndex(x => new { x.EmpresaId, x.Anio, x.Mes, x.BaseContable, x.CodigoProveedor }).IsUnique();

            e.HasOne(x => x.Empresa)
                .WithMany()
                .HasForeignKey(x => x.EmpresaId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelo.Entity<DeterminacionIva>(e =>
        {
            e.Property(x => x.Factor).HasPrecision(9, 6);
            e.Property(x => x.Resultado).HasPrecision(18, 2);
            e.Property(x => x.SaldoRemanente).HasPrecision(18, 2);
            e.Property(x => x.DiferidoQueSale).HasPrecision(18, 2);
            e.Property(x => x.MotivoReapertura).HasMaxLength(500);
            // Version is part of the unique key, so a month can hold several determinations, each
            // with a distinct version number. For example, versions 1 and 2 for one month coexist,
            // but a second version 2 fails.
            e.HasIndex(x => new { x.EmpresaId, x.Anio, x.Mes, x.Version }).IsUnique();

            e.HasOne(x => x.Empresa)
                .WithMany()
                .HasForeignKey(x => x.EmpresaId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelo.Entity<TerceroDiot>(e =>
        {
            e.Property(x => x.Rfc).HasMaxLength(13).IsRequired();
            e.Property(x => x.NumIdFiscal).HasMaxLength(40);
            e.Property(x => x.NombreExtranjero).HasMaxLength(300);
            e.Property(x => x.Pais).HasMaxLength(3);
            e.Property(x => x.Jurisdiccion).HasMaxLength(300);
            e.Property(x => x.EfectosFiscales).HasMaxLength(2).IsRequired();
            // A third party's RFC is unique within a company.
            e.HasIndex(x => new { x.EmpresaId, x.Rfc }).IsUnique();

            e.HasOne(x => x.Empresa)
                .WithMany()
                .HasForeignKey(x => x.EmpresaId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelo.Entity<OperacionTerceroDiot>(e =>
        {
            e.Property(x => x.RegimenFiscal).HasMaxLength(3).IsRequired();
            e.Property(x => x.TipoOperacion).HasMaxLength(2).IsRequired();
            // One operation row per third party and tax regime. Operaciones is the inverse
            // collection, deleted with the third party.
            e.HasIndex(x => new { x.TerceroDiotId, x.RegimenFiscal }).IsUnique();

            e.HasOne(x => x.Tercero)
                .WithMany(t => t.Operaciones)
                .HasForeignKey(x => x.TerceroDiotId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelo.Entity<DevolucionIva>(e =>
        {
            // At most one refund row per company and month. Restrict keeps the company from being
            // deleted while such rows exist.
            e.HasIndex(x => new { x.EmpresaId, x.Anio, x.Mes }).IsUnique();

            e.HasOne(x => x.Empresa)
                .WithMany()
                .HasForeignKey(x => x.EmpresaId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelo.Entity<LicenciaInstalacion>(e =>
        {
            e.ToTable("LicenciaInstalacion");
            e.HasKey(x => x.Id);
            // Id is set by the code.
            e.Property(x => x.Id).ValueGeneratedNever();
            e.Property(x => x.UltimoError).HasMaxLength(500);
            // AvisosEnviados is a string of up to 200 characters.
            e.Property(x => x.AvisosEnviados).HasMaxLength(200);
        });

        modelo.Entity<DescargaXML.Core.Actualizaciones.SolicitudActualizacion>(e =>
        {
            e.ToTable("SolicitudActualizacion");
            e.HasKey(x => x.Id);
            // Id is set by the code, and Version is required text of up to 32 characters.
            e.Property(x => x.Id).ValueGeneratedNever();
            e.Property(x => x.Version).HasMaxLength(32).IsRequired();
            // SolicitadaUtc uses the datetime2 column type, which keeps more fractional-second
            // precision than the older datetime type.
            e.Property(x => x.SolicitadaUtc).HasColumnType("datetime2");
        });
    }
}
