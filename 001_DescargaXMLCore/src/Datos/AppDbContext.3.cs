/*
 * Sets up the Entity Framework Core persistence rules for the application's data context. It maps
 * each entity to a table and caps text columns. It fixes the decimal precision of amounts, picks
 * the indexes and which of them are unique, and sets what happens to dependent rows when a
 * principal row is deleted. EF Core calls OnModelCreating once per context type and caches the
 * result for every later instance, so the database schema must be brought in line with any change
 * made here. Several entity types are configured in more than one b.Entity<T> block, and EF Core
 * merges those blocks into one definition. The SaveChanges override stamps a fresh RowVersion on
 * each modified Usuario before the base save writes anything.
 */
using DescargaXML.Core.Dominio;
using DescargaXML.Core.PortalSat;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Datos
{
    public partial class AppDbContext : DbContext, Microsoft.AspNetCore.DataProtection.EntityFrameworkCore.IDataProtectionKeyContext
    {
        // Sobrescribir el método de guardado para actualizar RowVersion automáticamente
        public override int SaveChanges(bool acceptAllChangesOnSuccess)
        {
            // Entries<Usuario>() runs change detection first when automatic detection is on, which
            // is the EF Core default. A Usuario whose properties were edited in place is therefore
            // already reported as Modified here, even without an explicit Update call.
            foreach (var entry in ChangeTracker.Entries<Usuario>())
            {
                // Added, Unchanged and Deleted entries keep the RowVersion they already carry.
                // Only rows about to be updated get sixteen new bytes from a fresh Guid, so each
                // saved update of a user leaves a different value behind.
                if (entry.State == EntityState.Modified)
                    entry.Entity.RowVersion = Guid.NewGuid().ToByteArray();
            }
            // The new RowVersion travels in the same UPDATE statements that the base save issues,
            // because the tracker now sees that property as modified too. The parameterless
            // SaveChanges overload calls this one with true, so plain saves also pass through this
            // stamping.
            return base.SaveChanges(acceptAllChangesOnSuccess);
        }

        /// <summary>
        /// Every rule below becomes part of the cached model and of the schema that migrations
        /// compare against. Changing a length, an index or a delete behavior therefore changes the
        /// expected database shape.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder b)
        {
            // The base configuration runs first, so any rule declared below for the same element
            // is applied after it and takes precedence.
            base.OnModelCreating(b);

            // Configures the company entity: a unique RFC, the collections of downloaded and
            // satellite data that hang off it, and width limits for its many text columns.
            b.Entity<Empresa>(e =>
            {
                // Unique index: saving a second Empresa whose Rfc equals one already stored fails
                // in the database with a unique-key violation.
                e.HasIndex(x => x.Rfc).IsUnique();
                // cuando se borra la empresa, los catálogos se caen por cascada No para no arrastrar al padre
                e.HasMany(x => x.Lotes).WithOne(l => l.Empresa).HasForeignKey(l => l.EmpresaId).OnDelete(DeleteBehavior.NoAction);

                // Nuevas relaciones para eliminación masiva
                e.HasMany(x => x.Retenciones).WithOne(l => l.Empresa).HasForeignKey(l => l.EmpresaId).OnDelete(DeleteBehavior.NoAction);
                // As with the other collections declared here, NoAction means the database
                // performs no cascade. An Empresa that still has CfdiDescargado rows pointing at
                // it cannot be removed in the database until those rows are gone.
                e.HasMany(x => x.CfdisDescargados).WithOne(c => c.Empresa).HasForeignKey(c => c.EmpresaId).OnDelete(DeleteBehavior.NoAction);

                // Thirteen characters is the longer of the two RFC formats, and the
                // twelve-character form fits too. IsRequired makes the column NOT NULL.
                e.Property(x => x.Rfc).HasMaxLength(13).IsRequired();
                e.Property(x => x.RazonSocial).HasMaxLength(300).IsRequired();
                // Holds the encrypted FIEL password as text. Output longer than 2000 characters
                // fails on save, so anything that lengthens the ciphertext must also revisit this
                // limit.
                e.Property(x => x.FielPasswordCifrado).HasMaxLength(2000);
                e.Property(x => x.RutaLog).HasMaxLength(500);
                // CiecPasswordCifrado y SatClaveCifrada se quedan en MAX (por defecto)
                e.Property(x => x.CiecRfc).HasMaxLength(13);
                // SatRfc uses the same 13-character RFC width as Rfc, but neither it nor CiecRfc
                // is marked IsRequired in this block.
                e.Property(x => x.SatRfc).HasMaxLength(13);
                // Credentials for external integrations follow. Each width is a hard column limit,
                // so longer input makes the save fail rather than being cut.
                e.Property(x => x.ContrasenaColabConta).HasMaxLength(500);
                e.Property(x => x.UsuarioHttpsApi).HasMaxLength(200);
                e.Property(x => x.PasswordHttpsApi).HasMaxLength(500);
                e.Property(x => x.UsuarioIntegracion).HasMaxLength(100);
                e.Property(x => x.PasswordIntegracion).HasMaxLength(200);
                // Address and contact columns only cap storage width. No format check, such as the
                // shape of a postal code or phone number, comes from this mapping.
                e.Property(x => x.Direccion).HasMaxLength(500);
                e.Property(x => x.CodigoPostal).HasMaxLength(10);
                e.Property(x => x.Estado).HasMaxLength(80);
                e.Property(x => x.Municipio).HasMaxLength(80);
                e.Property(x => x.Colonia).HasMaxLength(80);
                e.Property(x => x.Telefono).HasMaxLength(30);
                // Contact mail columns allow 200 characters each. That is narrower than the 320
                // used for CorreoRemitente further down.
                e.Property(x => x.CorreoAdmin).HasMaxLength(200);
                e.Property(x => x.NombreContacto).HasMaxLength(150);
                e.Property(x => x.PuestoContacto).HasMaxLength(80);
                e.Property(x => x.TelefonoContacto).HasMaxLength(30);
                e.Property(x => x.CorreoContacto).HasMaxLength(200);
                // The base currency code is kept in a short text column of at most ten characters.
                e.Property(x => x.MonedaBase).HasMaxLength(10);

                // HasConversion<string>() stores the property's string form instead of its
                // underlying value and parses that text back on read. Stored text must keep
                // matching the property's values, and it must fit in 20 characters.
                e.Property(x => x.PeriodoCalibracionIvaInicial).HasConversion<string>().HasMaxLength(20);
                // Maps PobladaAle to a column spelled PobladaALE. Without this, the property name
                // alone would give a differently cased column name.
                e.Property(x => x.PobladaAle).HasColumnName("PobladaALE");

                // ✅ Nuevo: Propiedad para el caché del estatus fiscal
                e.Property(x => x.EstatusSat).HasMaxLength(50).IsRequired(false);

                // ModoConciliacion is stored as plain text of up to 50 characters, with no
                // conversion applied.
                e.Property(x => x.ModoConciliacion).HasMaxLength(50);

                // Nuevas relaciones para SAT Directo
                e.HasMany(x => x.Constancias).WithOne(c => c.Empresa!).HasForeignKey(c => c.EmpresaId).OnDelete(DeleteBehavior.NoAction);
                // The null-forgiving operator on each inverse navigation only silences the
                // compiler's nullable warning; it has no effect on the mapping. These links, like
                // the others on Empresa, do not cascade in the database.
                e.HasMany(x => x.Opiniones).WithOne(o => o.Empresa!).HasForeignKey(o => o.EmpresaId).OnDelete(DeleteBehavior.NoAction);
                e.HasMany(x => x.DeclaracionesSat).WithOne(d => d.Empresa!).HasForeignKey(d => d.EmpresaId).OnDelete(DeleteBehavior.NoAction);
            });

            // ========== ÍNDICES ÚNICOS PARA CFDI DESCARGADO ==========

            // Índice único para CFDIs (UUID)
            b.Entity<CfdiDescargado>(e =>
            {
                // Unique across the whole table, not per company. The same folio fiscal downloaded
                // under two different EmpresaId values cannot both be stored here, and the second
                // insert fails.
                e.HasIndex(x => x.Uuid).IsUnique();
                // Single-column indexes serve filters on company, issue date or voucher type when
                // each is used on its own.
                e.HasIndex(x => x.EmpresaId);
                e.HasIndex(x => x.FechaEmision);
                e.HasIndex(x => x.TipoComprobante);

                // Tax lines and related-CFDI rows hang off each CfdiDescargado through CfdiId with
                // no database cascade. In the database they must be removed before the CFDI they
                // belong to.
                e.HasMany(x => x.Impuestos).WithOne(i => i.Cfdi!).HasForeignKey(i => i.CfdiId).OnDelete(DeleteBehavior.NoAction);
                e.HasMany(x => x.CfdiRelacionados).WithOne(r => r.Cfdi!).HasForeignKey(r => r.CfdiId).OnDelete(DeleteBehavior.NoAction);

                // The file path column allows 500 characters. A longer path fails on save.
                e.Property(x => x.RutaArchivo).HasMaxLength(500);
                // Ejercicio is explicitly nullable, so a row may lack a fiscal year. Such rows
                // still enter the composite index below with NULL in that position.
                e.Property(x => x.Ejercicio).IsRequired(false);
                // Period index with EmpresaId leading. A filter on company alone, company and
                // year, or all three columns can seek into it.
                e.HasIndex(x => new { x.EmpresaId, x.Ejercicio, x.Periodo });
            });

            // Relaciones para impuestos de CFDI
            b.Entity<CfdiImpuesto>(e =>
            {
                // Non-unique index. It serves reading a CFDI's tax lines by type in Orden order,
                // but does not stop two lines from sharing those three values.
                e.HasIndex(x => new { x.CfdiId, x.Tipo, x.Orden });
                // Tipo allows 20 characters here, while Impuesto and TipoFactor below are limited
                // to 10.
                e.Property(x => x.Tipo).HasMaxLength(20);
                e.Property(x => x.Impuesto).HasMaxLength(10);
                e.Property(x => x.TipoFactor).HasMaxLength(10);
            });

            // Relaciones para CFDIs Relacionados
            b.Entity<CfdiRelacion>(e =>
            {
                // Relations are indexed from both ends: by the owning CfdiId, and by the UUID they
                // point to. No foreign key is declared on UuidRelacionado, so it is a plain
                // column.
                e.HasIndex(x => x.CfdiId);
                e.HasIndex(x => x.UuidRelacionado);
                e.HasIndex(x => x.TipoRelacion);
                e.Property(x => x.TipoRelacion).HasMaxLength(10);
            });

            // Relaciones para impuestos de RETENCIONES
            b.Entity<CfdiImpuestoDR>(e =>
            {
                // Retention tax rows are indexed by their CFDI and by Tipo. Tipo is limited to ten
                // characters here.
                e.HasIndex(x => x.CfdiId);
                e.HasIndex(x => x.Tipo);
                e.Property(x => x.Tipo).HasMaxLength(10);
                e.Property(x => x.Impuesto).HasMaxLength(10);
                // decimal(18,2) keeps two fractional digits with up to sixteen integer digits.
                // Digits beyond the second decimal place do not survive the round trip to the
                // database.
                e.Property(x => x.BaseGravable).HasColumnType("decimal(18,2)");
                // Rates need more fractional digits than amounts. decimal(18,6) holds a rate such
                // as 0.106667, which a two-decimal column would shorten to 0.11.
                e.Property(x => x.TasaOCuota).HasColumnType("decimal(18,6)");
                e.Property(x => x.Importe).HasColumnType("decimal(18,2)");
            });

            // DATOS CATÁLOGOS:

            b.Entity<LoteDescarga>(e =>
            {
                // IdSolicitudSat stores the request identifier returned for a download batch, in
                // up to 100 characters.
                e.Property(x => x.IdSolicitudSat).HasMaxLength(100);
                // Lets a query for one company's batches in a given Estado seek directly instead
                // of scanning every batch.
                e.HasIndex(x => new { x.EmpresaId, x.Estado }); // (EmpresaId, Estado)
                e.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId);
            });

            b.Entity<LoteRetenciones>(e =>
            {
                // Retention batches live in a table named LotesRetenciones rather than the name EF
                // Core would derive on its own.
                e.ToTable("LotesRetenciones");
                e.Property(x => x.IdSolicitudSat).HasMaxLength(100);
                e.HasIndex(x => new { x.EmpresaId, x.Estado });

                // Error text longer than 4000 characters must be shortened before saving, or the
                // update fails.
                e.Property(x => x.UltimoError).HasMaxLength(4000);

                // The batch's company link has no database cascade, so deleting an Empresa does
                // not remove its retention batches.
                e.HasOne(x => x.Empresa)
                    .WithMany()
                    .HasForeignKey(x => x.EmpresaId)
                    .OnDelete(DeleteBehavior.NoAction);
            });

            // Downloaded retention documents get only a company index.
            b.Entity<RetencionDescargada>(e =>
            {
                // no navegamos CFDI relacionado; solo FK escalar
                e.HasIndex(x => x.EmpresaId);
            });

            b.Entity<LogEvento>(e =>
            {
                // The timestamp index lets queries over a time range of events seek into the log
                // instead of reading all of it.
                e.HasIndex(x => x.FechaUtc);
            });

            b.Entity<Usuario>(e =>
            {
                // Both user indexes are non-unique. The database accepts two users with the same
                // Correo or TelefonoE164 and does not enforce one account per address.
                e.HasIndex(u => u.Correo);
                e.HasIndex(u => u.TelefonoE164); // opcional, útil para recovery
            });

            b.Entity<CodigoRecuperacion>(e =>
            {
                // A recovery code can be found by its user, or by the mail address or phone it was
                // sent to. None of these indexes is unique, so several codes may coexist per user
                // or destination.
                e.HasIndex(c => c.UsuarioId);
                e.HasIndex(c => c.CorreoDestino);
                e.HasIndex(c => c.TelefonoDestino);
            });

            b.Entity<Equipo>(e =>
            {
                // Seventeen characters is the width of a MAC address written as six hex pairs with
                // five separators, for example 00:1A:2B:3C:4D:5E.
                e.Property(x => x.MacAddress).HasMaxLength(17);
                e.Property(x => x.IdHw).HasMaxLength(32); // Actualizado a 32 para soportar GUIDs (32 hexadecimales)
                // The hardware fingerprint column holds up to 64 characters.
                e.Property(x => x.FingerprintHw).HasMaxLength(64);
                // Forty-five characters is the longest textual IP address form, an IPv6 address
                // with an embedded IPv4 tail. Both IPv4 and IPv6 values fit.
                e.Property(x => x.IpPublica).HasMaxLength(45);
                // The machine name column allows 100 characters. The cascade that follows declares
                // no navigation on either side.
                e.Property(x => x.NombreMaquina).HasMaxLength(100);
                // ✅ Configurar FK a Usuario para que se elimine en cascada
                e.HasOne<Usuario>()
                    .WithMany()
                    .HasForeignKey(x => x.UsuarioId)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            // NUEVO: configuración de apoyo temporal
            b.Entity<EmpresaApoyo>(e =>
            {
                // Composite key: one support row per company and user pair. Adding the same pair
                // twice fails on the primary key.
                e.HasKey(x => new { x.EmpresaId, x.UsuarioId });
                // Deleting the company removes the support rows listed under its Apoyos
                // collection.
                e.HasOne(x => x.Empresa)
                 .WithMany(x => x.Apoyos)
                 .HasForeignKey(x => x.EmpresaId)
                 .OnDelete(DeleteBehavior.Cascade);
                // Deleting the user removes that user's support rows as well. Either side of the
                // pair is enough to clear the row.
                e.HasOne(x => x.Usuario)
                 .WithMany()
                 .HasForeignKey(x => x.UsuarioId)
                 .OnDelete(DeleteBehavior.Cascade);
                // The key leads with EmpresaId, so lookups by UsuarioId alone need this separate
                // index, for example listing the companies a user supports.
                e.HasIndex(x => x.UsuarioId);
            });

            // ✅ Configurar PerfilFiscalEmpresa
            b.Entity<PerfilFiscalEmpresa>(e =>
            {
                // The index name is fixed explicitly, so it stays the same whatever name the
                // convention would produce. IsUnique(false) states the default outright.
                e.HasIndex(x => new { x.EmpresaId, x.Id })
                  .HasDatabaseName("IX_PerfilFiscalEmpresa_EmpresaId_Id")
                  .IsUnique(false);
                // Required link: every fiscal profile must carry an EmpresaId. The database does
                // not cascade deletes from the company to its profiles.
                e.HasOne(x => x.Empresa)
                 .WithMany()
                 .HasForeignKey(x => x.EmpresaId)
                 .OnDelete(DeleteBehavior.NoAction)
                 .IsRequired(true);
                // A separate single-column company index for profiles.
                e.HasIndex(x => x.EmpresaId);
            });

            // ✅ Configurar ConfiguracionJob
            b.Entity<ConfiguracionJob>(e =>
            {
                // Unique on EmpresaId, so a company has at most one job configuration row.
                // Inserting a second one for the same company fails, and callers have to update
                // the existing row instead.
                e.HasIndex(x => x.EmpresaId).IsUnique();
                // NoAction here means deleting the company does not remove its job configuration
                // in the database.
                e.HasOne(x => x.Empresa)
                      .WithMany()
                      .HasForeignKey(x => x.EmpresaId)
                      .OnDelete(DeleteBehavior.NoAction); // ✅ IMPORTANTE: NoAction para evitar cascada
            });

            // ✅ Configuración detallada de EnvioAviso
            b.Entity<EnvioAviso>(e =>
            {
                // Configurar propiedades básicas
                e.Property(x => x.Tipo).IsRequired().HasMaxLength(50);
                // Recipient and subject are NOT NULL and capped at 200 characters. A longer
                // subject must be shortened before saving.
                e.Property(x => x.Destinatario).IsRequired().HasMaxLength(200);
                e.Property(x => x.Asunto).IsRequired().HasMaxLength(200);
                // Database default false for Exito. EF Core omits a column with a store default
                // from the INSERT when the property holds its CLR default, and false is that
                // default, so the stored value is false either way.
                e.Property(x => x.Exito).IsRequired().HasDefaultValue(false);
                // Configurar borrado FK a Usuario
                e.HasOne(x => x.Usuario)
                    .WithMany()
                    .HasForeignKey(x => x.UsuarioId)
                    .OnDelete(DeleteBehavior.Cascade); // Eliminar envíos cuando se elimine el usuario

                // Configurar índices para búsquedas comunes
                e.HasIndex(x => x.FechaEnvio);
                // The indexes match the usual filters on the send log: by recipient, by notice
                // type and by outcome. FechaEnvio above covers date ranges.
                e.HasIndex(x => x.Destinatario);
                e.HasIndex(x => x.Tipo);
                e.HasIndex(x => x.Exito);

            });

            // ✅ Configurar PreferenciaTabla
            b.Entity<PreferenciaTabla>(e =>
            {
                // Unique pair: one stored preference per user and table key. Saving a second
                // preference for the same pair is rejected, so changes must update the existing
                // row.
                e.HasIndex(x => new { x.UsuarioId, x.TablaKey })
                 .IsUnique();
            });

            b.Entity<RegistroEfos>(e =>
            {
                // Unique taxpayer RFC under an explicit index name. Each RFC appears in the list
                // at most once, so a reload has to update rows rather than insert duplicates.
                e.HasIndex(x => x.RfcContribuyente)
                 .IsUnique()
                 .HasDatabaseName("IX_RegistrosEFOS_RfcContribuyente");

                // Taxpayer RFC and name are mandatory. The RFC uses the same 13-character width as
                // company RFCs, and the name the same 300 as RazonSocial.
                e.Property(x => x.RfcContribuyente).HasMaxLength(13).IsRequired();
                e.Property(x => x.NombreContribuyente).HasMaxLength(300).IsRequired();
            });

            // ✅ Configurar ActualizacionEfos (Tabla de control)
            b.Entity<ActualizacionEfos>(e =>
            {
                // Each update record must carry its date. Origin and note are length-limited text.
                e.Property(x => x.FechaActualizacion).IsRequired();
                e.Property(x => x.OrigenDatos).HasMaxLength(100);
                e.Property(x => x.Nota).HasMaxLength(500);
            });

            // ✅ Configurar ArchivoAlmacen (SaaS v3.0)
            b.Entity<ArchivoAlmacen>(e =>
            {
                // Índice único por hash para deduplicación global.
                e.HasIndex(x => x.Sha256Hash)
                 .IsUnique()
                 .HasDatabaseName("IX_ArchivosAlmacen_Sha256Hash");

                // Índice único por RFC+UUID: deduplicación de CFDIs por (RFC, folio fiscal).
                e.HasIndex(x => new { x.RfcEmisor, x.Uuid })
                 .IsUnique()
                 .HasDatabaseName("IX_ArchivosAlmacen_RfcEmisor_Uuid");

                // Índices de consulta más comunes
                e.HasIndex(x => new { x.EmpresaId, x.Ejercicio, x.Periodo })
                 .HasDatabaseName("IX_ArchivosAlmacen_Empresa_Ejercicio_Periodo");

                // A plain index on Uuid serves lookups that do not know the issuer RFC. The unique
                // composite index above cannot serve them, because RfcEmisor leads it.
                e.HasIndex(x => x.Uuid)
                 .HasDatabaseName("IX_ArchivosAlmacen_Uuid");

                // Retention files are found through their own UUID column, which has a separate
                // non-unique index.
                e.HasIndex(x => x.UuidRetencion)
                 .HasDatabaseName("IX_ArchivosAlmacen_UuidRetencion");
            });

            b.Entity<FaltanteAlmacenEmpresa>(e =>
            {
                // Serves listing a company's missing files in a given Estado, filtered or ordered
                // by the time they were requested.
                e.HasIndex(x => new { x.EmpresaId, x.Estado, x.SolicitadoUtc })
                 .HasDatabaseName("IX_FaltantesAlmacenEmpresa_Empresa_Estado_Solicitado");
                // A second access path for searching a company's missing files by receiver RFC and
                // CFDI date.
                e.HasIndex(x => new { x.EmpresaId, x.RfcReceptor, x.FechaCfdi })
                 .HasDatabaseName("IX_FaltantesAlmacenEmpresa_Busqueda");
            });

            b.Entity<RespaldoManual>(e =>
            {
                // JobId is unique, so each job produces at most one manual backup row. A retry
                // that inserts again for the same JobId fails.
                e.HasIndex(x => x.JobId).IsUnique().HasDatabaseName("IX_RespaldosManuales_JobId");
                // Lets a company's backups be listed in order of creation.
                e.HasIndex(x => new { x.EmpresaId, x.CreadoUtc }).HasDatabaseName("IX_RespaldosManuales_Empresa_Creado");
            });

            // Catálogo para conciliación
            b.Entity<EmpresaBaseContable>(e =>
            {
                // The five columns together are unique. The same policy code, IdContpaq, month and
                // type can appear only once per company, so reloading the catalogue must update or
                // remove matching rows before inserting.
                e.HasIndex(x => new { x.EmpresaId, x.CodigoPoliza, x.IdContpaq, x.Mes, x.Tipo })
                 .IsUnique();
            });

            b.Entity<RevalidacionContable>(e =>
            {
                // EmpresaId is both primary key and foreign key, which makes this a one-to-one
                // extension of Empresa with at most one revalidation row per company.
                e.HasKey(x => x.EmpresaId);
                // Inside WithOne, the lambda parameter e is the Empresa, shadowing the builder
                // named e in the enclosing lambda. Deleting the company deletes its revalidation
                // row.
                e.HasOne(x => x.Empresa)
                 .WithOne(e => e.RevalidacionContable)
                 .HasForeignKey<RevalidacionContable>(x => x.EmpresaId)
                 .OnDelete(DeleteBehavior.Cascade);
            });

            b.Entity<GeneracionPoliza>(e =>
            {
                // Policy generations use the table name GeneracionesPolizas.
                e.ToTable("GeneracionesPolizas");
                // Unlike most company links in this model, this one cascades. Deleting an Empresa
                // deletes its policy generations, and through the next relationship their target
                // CFDI rows too.
                e.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId).OnDelete(DeleteBehavior.Cascade);
                e.Property(x => x.RfcReceptor).HasMaxLength(13);
                e.Property(x => x.TipoPoliza).HasMaxLength(20);
                e.Property(x => x.Modo).HasMaxLength(40);
            });

            b.Entity<GeneracionPolizaCfdi>(e =>
            {
                // Each target CFDI row belongs to one generation and is deleted with it. For
                // example, removing a generation that has 40 targets also removes those 40 rows.
                e.HasOne(x => x.Generacion).WithMany(x => x.ObjetivoCfdis).HasForeignKey(x => x.GeneracionPolizaId).OnDelete(DeleteBehavior.Cascade);
                e.Property(x => x.EstadoVigencia).HasMaxLength(20);
                e.Property(x => x.Serie).HasMaxLength(25);
                e.Property(x => x.Folio).HasMaxLength(40);
                // Serie, Folio and the stamp-date text are kept within 25, 40 and 80 characters.
                e.Property(x => x.FechaTimbresXml).HasMaxLength(80);
            });

            b.Entity<GeneracionAltas>(e =>
            {
                // Registration generations use the table name GeneracionesAltas.
                e.ToTable("GeneracionesAltas");
                // Registration generations cascade from their company, the same way policy
                // generations do.
                e.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId).OnDelete(DeleteBehavior.Cascade);
                e.Property(x => x.RfcReceptor).HasMaxLength(13);
            });

            b.Entity<GeneracionAltasCodigo>(e =>
            {
                e.ToTable("GeneracionesAltasCodigos");
                // Every code row must have an RFC, a code type and a code value, each with a fixed
                // width.
                e.Property(x => x.Rfc).HasMaxLength(13).IsRequired();
                e.Property(x => x.TipoCodigo).HasMaxLength(10).IsRequired();
                e.Property(x => x.Codigo).HasMaxLength(30).IsRequired();
                // Unique across all generations and companies. A given TipoCodigo and Codigo pair
                // can exist only once in the table, so a second generation that produces the same
                // code fails on insert.
                e.HasIndex(x => new { x.TipoCodigo, x.Codigo }).IsUnique();
                e.HasIndex(x => x.Rfc);
                // Codes are deleted with their generation. That generation is itself deleted with
                // its company, so removing an Empresa clears both levels.
                e.HasOne(x => x.Generacion).WithMany(x => x.Codigos)
                    .HasForeignKey(x => x.GeneracionAltasId)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            b.Entity<ConciliacionBancaria>(e =>
            {
                // Bank reconciliations are indexed by company, year and period, the same layout
                // used by the other period indexes.
                e.HasIndex(x => new { x.EmpresaId, x.Ejercicio, x.Periodo });
                e.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId).OnDelete(DeleteBehavior.Cascade);
            });

            b.Entity<MovimientoConciliacion>(e =>
            {
                e.HasIndex(x => x.ConciliacionId);
                // EstadoConciliacion is stored as its string form in up to 50 characters.
                e.Property(x => x.EstadoConciliacion).HasConversion<string>().HasMaxLength(50);
                // Movements are deleted with their reconciliation, and the reconciliation with its
                // company. Removing an Empresa therefore removes both levels.
                e.HasOne(x => x.Conciliacion).WithMany(x => x.Movimientos).HasForeignKey(x => x.ConciliacionId).OnDelete(DeleteBehavior.Cascade);
            });

            b.Entity<SolicitudEliminacionEmpresa>(e =>
            {
                // Deletion requests keep their company and user links without a database cascade,
                // so the request rows stay in place when those are deleted elsewhere.
                e.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId).OnDelete(DeleteBehavior.NoAction);
                e.HasOne(x => x.Usuario).WithMany().HasForeignKey(x => x.UsuarioId).OnDelete(DeleteBehavior.NoAction);
            });

            b.Entity<EliminacionEmpresa>(e =>
            {
                // The deletion record is tied to its company and user with no database cascade. It
                // therefore outlives neither silently, nor is it removed with them.
                e.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId).OnDelete(DeleteBehavior.NoAction);
                e.HasOne(x => x.Usuario).WithMany().HasForeignKey(x => x.UsuarioId).OnDelete(DeleteBehavior.NoAction);
                // If the resolved request is deleted, the database sets SolicitudResueltaId to
                // NULL instead of blocking the delete. That needs the column to be nullable, and
                // the deletion record itself remains.
                e.HasOne(x => x.SolicitudResuelta).WithMany().HasForeignKey(x => x.SolicitudResueltaId).OnDelete(DeleteBehavior.SetNull);
            });

            // Certificado activo de las APIs HTTPS.
            b.Entity<ConfiguracionHttps>(e =>
            {
                // The index on Activa lets the active HTTPS configuration be found without a scan.
                e.HasIndex(x => x.Activa);
                // Unique only among rows that have a thumbprint. The filter leaves NULL Huella
                // values out of the index, so any number of rows without a thumbprint may coexist,
                // while two rows with the same thumbprint may not. The bracketed column name is
                // SQL Server syntax.
                e.HasIndex(x => x.Huella).IsUnique().HasFilter("[Huella] IS NOT NULL")
                    .HasDatabaseName("IX_ConfiguracionHttps_Huella");
            });

            // Petición del cliente para que Cloud firme su solicitud .csr.
            b.Entity<SolicitudCertificado>(e =>
            {
                // Each certificate request has its own folio. A duplicate folio fails on insert.
                e.HasIndex(x => x.Folio).IsUnique().HasDatabaseName("IX_SolicitudCertificado_Folio");
                // Index for querying requests by their expiry time.
                e.HasIndex(x => x.ExpiraUtc);
            });

            b.Entity<ConfiguracionMcp>(e =>
            {
                // The key is declared explicitly on Id.
                e.HasKey(x => x.Id);
                // These three settings are stored as their string form in columns of at most 30
                // characters.
                e.Property(x => x.PoliticaAcceso).HasConversion<string>().HasMaxLength(30);
                e.Property(x => x.NivelReglas).HasConversion<string>().HasMaxLength(30);
                e.Property(x => x.NivelProgramado).HasConversion<string>().HasMaxLength(30);
                // EstadoProgramado is plain text of up to 20 characters, with no conversion.
                e.Property(x => x.EstadoProgramado).HasMaxLength(20);
                // The service name is mandatory, and the public endpoint and allowed origins are
                // optional text of fixed width.
                e.Property(x => x.NombreServicio).HasMaxLength(100).IsRequired();
                e.Property(x => x.EndpointPublico).HasMaxLength(300);
                e.Property(x => x.OrigenesPermitidos).HasMaxLength(1000);
            });

            b.Entity<TokenPersonalMcp>(e =>
            {
                // Tokens are looked up by the hash of their value. The unique index guarantees at
                // most one row per hash, so a lookup returns a single token or none.
                e.HasIndex(x => x.HuellaHash).IsUnique().HasDatabaseName("IX_TokensPersonalesMcp_HuellaHash");
                // The hash column is mandatory and limited to 128 characters, and the short
                // display form to 30.
                e.Property(x => x.HuellaHash).HasMaxLength(128).IsRequired();
                e.Property(x => x.HuellaCorta).HasMaxLength(30).IsRequired();
                e.Property(x => x.Descripcion).HasMaxLength(200).IsRequired();
                // CreadoPor and RevocadoPor allow 256 characters, the same width used for other
                // who-did-it columns in this model.
                e.Property(x => x.CreadoPor).HasMaxLength(256).IsRequired();
                e.Property(x => x.RevocadoPor).HasMaxLength(256);
                e.Property(x => x.MotivoRevocacion).HasMaxLength(500);
                // Bloqueo y auditoría de intentos inválidos del token personal MCP. RutaBloqueoBackup
                // protege ante la falla del UPDATE directo: el archivo de respaldo guarda la fecha de
                // expiración del bloqueo si la escritura en base de datos falló después del bloqueo.
                e.Property(x => x.RutaBloqueoBackup).HasMaxLength(500);
                // Lets a query for active tokens, and whether their lockout has already expired,
                // run as one seek on Activo and BloqueadoHastaUtc.
                e.HasIndex(x => new { x.Activo, x.BloqueadoHastaUtc });
                // Index for reading tokens by their most recent failed attempt.
                e.HasIndex(x => x.FechaUltimoIntentoFallidoUtc);
                // Both counters default to zero in the database. EF Core omits a property equal to
                // its CLR default from the INSERT, so a new token starts at zero either way.
                e.Property(x => x.IntentosFallidosRecientes).HasDefaultValue(0);
                e.Property(x => x.IntentosFallidosTotalesDesdeBloqueo).HasDefaultValue(0);
                // Tokens link to a company and a user with no database cascade from either.
                e.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId).OnDelete(DeleteBehavior.NoAction);
                e.HasOne(x => x.Usuario).WithMany().HasForeignKey(x => x.UsuarioId).OnDelete(DeleteBehavior.NoAction);
            });

            b.Entity<RegistroBitacoraMcp>(e =>
            {
                // Último día para capacidad: la humana; la ejecución: la técnica.
                e.HasIndex(x => new { x.EsCapacidad, x.FechaDia });
                // Both indexes lead with EsCapacidad. Capability and execution records are split
                // first, then ranged by day or by start time.
                e.HasIndex(x => new { x.EsCapacidad, x.HoraInicioUtc });
                // The capability hash is stored in up to 64 characters, and its short form in 12.
                e.Property(x => x.CapacidadHash).HasMaxLength(64);
                e.Property(x => x.CapacidadHuellaCorta).HasMaxLength(12);
            });

            b.Entity<AvisoPlataformaMcp>(e =>
            {
                // Correlación y consulta por operación, cuenta y estado (IX_AvisosPlataformaMcp_*).
                e.HasIndex(x => x.BitacoraMcpId);
                // Lets platform notices be read by company and Estado.
                e.HasIndex(x => new { x.EmpresaId, x.Estado });
                // Notices are not removed with their company in the database.
                e.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId).OnDelete(DeleteBehavior.NoAction);
            });

            b.Entity<FallaMigracionAlmacen>(e =>
            {
                // One failure row per company, origin and source path. Reporting the same path
                // again must update the existing row, because a second insert fails.
                e.HasIndex(x => new { x.EmpresaId, x.Origen, x.PathOrigen }).IsUnique()
                    .HasDatabaseName("IX_FallasMigracionAlmacen_Empresa_Origen_Path");
                // Failure rows stay in the database when their company is deleted elsewhere,
                // because there is no cascade.
                e.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId)
                    .OnDelete(DeleteBehavior.NoAction);
            });

            // Rastro del estado de migración por empresa, incluido "sin fallas". Un solo registro por
            // (EmpresaId, Origen): O excluye a los demás y A solo se registra cuando no queda nada de
            // O, de modo que el par sigue siendo la llave natural.
            b.Entity<EstadoMigracionAlmacen>(e =>
            {
                e.HasIndex(x => new { x.EmpresaId, x.Origen }).IsUnique()
                    .HasDatabaseName("IX_EstadosMigracionAlmacen_Empresa_Origen");
                // A single-column company index sits alongside the unique pair for reads by
                // company.
                e.HasIndex(x => x.EmpresaId);
                e.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId)
                    .OnDelete(DeleteBehavior.NoAction);
            });

            b.Entity<FallaVaciadoAlmacen>(e =>
            {
                // Failures can be read by the emptying run they belong to, or by company and
                // divergence time.
                e.HasIndex(x => x.VaciadoAlmacenEmpresaId);
                e.HasIndex(x => new { x.EmpresaId, x.FechaDivergenciaUtc });
                e.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId)
                    .OnDelete(DeleteBehavior.NoAction);
            });

            b.Entity<ConstanciaFiscal>(e =>
            {
                // IsDescending(false, true) builds EmpresaId ascending and FechaEmisionSat
                // descending. Reading a company's most recent constancia first follows the index
                // in its stored order.
                e.HasIndex(x => new { x.EmpresaId, x.FechaEmisionSat }).IsDescending(false, true)
                    .HasDatabaseName("IX_ConstanciasFiscales_Empresa_FechaSat");
                // A second index orders a company's constancias by the date the system recorded
                // them.
                e.HasIndex(x => new { x.EmpresaId, x.FechaEmisionSistema })
                    .HasDatabaseName("IX_ConstanciasFiscales_Empresa_FechaSistema");
                e.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId)
                    .OnDelete(DeleteBehavior.NoAction);
            });

            b.Entity<OpinionCumplimiento>(e =>
            {
                // Same ascending-company, descending-date layout as the constancias, for
                // compliance opinions by their request date.
                e.HasIndex(x => new { x.EmpresaId, x.FechaSolicitudSat }).IsDescending(false, true)
                    .HasDatabaseName("IX_OpinionesCumplimiento_Empresa_FechaSat");
                e.HasIndex(x => new { x.EmpresaId, x.FechaSolicitudSistema })
                    .HasDatabaseName("IX_OpinionesCumplimiento_Empresa_FechaSistema");
                e.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId)
                    .OnDelete(DeleteBehavior.NoAction);
            });

            b.Entity<DocumentoDeclaracion>(e =>
            {
                // Declaration documents are ordered newest first by their generation date within
                // each company.
                e.HasIndex(x => new { x.EmpresaId, x.FechaGeneracionSat }).IsDescending(false, true)
                    .HasDatabaseName("IX_DocumentosDeclaracion_Empresa_FechaSat");
                // Finds the documents that belong to one declaration of a company.
                e.HasIndex(x => new { x.EmpresaId, x.DeclaracionSatId });
                // A document keeps its declaration link without a database cascade.
                e.HasOne(x => x.DeclaracionSat).WithMany().HasForeignKey(x => x.DeclaracionSatId)
                    .OnDelete(DeleteBehavior.NoAction);
                e.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId)
                    .OnDelete(DeleteBehavior.NoAction);
            });

            b.Entity<AcuseContabilidad>(e =>
            {
                // Receipts are read newest first per company, and can also be found by their
                // ticket.
                e.HasIndex(x => new { x.EmpresaId, x.CreatedUtc }).IsDescending(false, true)
                    .HasDatabaseName("IX_AcusesContabilidad_Empresa_Creado");
                e.HasIndex(x => new { x.EmpresaId, x.Ticket })
                    .HasDatabaseName("IX_AcusesContabilidad_Empresa_Ticket");
                e.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId)
                    .OnDelete(DeleteBehavior.NoAction);
            });

            b.Entity<VisorNominaAnual>(e =>
            {
                // Annual payroll views are found by company and fiscal year.
                e.HasIndex(x => new { x.EmpresaId, x.Ejercicio })
                    .HasDatabaseName("IX_VisorNominaAnual_Empresa_Ejercicio");
                e.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId)
                    .OnDelete(DeleteBehavior.NoAction);
            });

            b.Entity<NotificacionBuzon>(e =>
            {
                // Notifications are ordered newest first within each company.
                e.HasIndex(x => new { x.EmpresaId, x.Fecha }).IsDescending(false, true)
                    .HasDatabaseName("IX_NotificacionesBuzon_Empresa_Fecha");
                // Title, message and origin have fixed widths. A 4000-character message limit
                // means longer text must be cut before saving.
                e.Property(x => x.Titulo).HasMaxLength(300);
                e.Property(x => x.Mensaje).HasMaxLength(4000);
                e.Property(x => x.Origen).HasMaxLength(150);
                e.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId)
                    .OnDelete(DeleteBehavior.NoAction);
            });

            // A second block for ConstanciaFiscal, which EF Core merges with the first to add the
            // regime collection. Deleting a constancia deletes its regime rows.
            b.Entity<ConstanciaFiscal>(e =>
            {
                e.HasMany(x => x.Regimenes).WithOne(r => r.Constancia!).HasForeignKey(r => r.ConstanciaId)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            b.Entity<PrimeraDescargaPortal>(e =>
            {
                // First portal downloads use the table name PrimerasDescargasPortal.
                e.ToTable("PrimerasDescargasPortal");
                e.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId)
                    .OnDelete(DeleteBehavior.NoAction);
            });

            b.Entity<IntentoPortalSat>(e =>
            {
                // Portal attempts are read by company and date.
                e.HasIndex(x => new { x.EmpresaId, x.Fecha })
                    .HasDatabaseName("IX_IntentosPortalSat_Empresa_Fecha");
                // Estado fits in 30 characters, and error text over 500 characters must be
                // shortened before saving.
                e.Property(x => x.Estado).HasMaxLength(30);
                e.Property(x => x.UltimoError).HasMaxLength(500);
                e.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId)
                    .OnDelete(DeleteBehavior.NoAction);
            });

            // Mantenidos para compatibilidad; la app descarga al almacén central.
            b.Entity<OpinionCumplimiento>(e =>
            {
                e.Property(x => x.RutaPdfLocal).HasMaxLength(500);
                e.Property(x => x.RutaXmlLocal).HasMaxLength(500);
            });

            // Declarations are indexed by company with the SAT generation date descending, the
            // same pattern as their documents.
            b.Entity<DeclaracionSat>(e =>
            {
                e.HasIndex(x => new { x.EmpresaId, x.FechaGeneracionSat }).IsDescending(false, true)
                    .HasDatabaseName("IX_DeclaracionesSat_Empresa_FechaSat");
            });

            // A second block for DocumentoDeclaracion. It only adds the widths of the local file
            // paths to the earlier configuration.
            b.Entity<DocumentoDeclaracion>(e =>
            {
                e.Property(x => x.RutaPdfLocal).HasMaxLength(500);
                e.Property(x => x.RutaXmlLocal).HasMaxLength(500);
            });

            b.Entity<IngresoDeclaracion>(e =>
            {
                e.HasIndex(x => new { x.EmpresaId, x.Fecha })
                    .HasDatabaseName("IX_IngresosDeclaracion_Empresa_Fecha");
                // Income rows point to a declaration and a company, and neither link cascades in
                // the database.
                e.HasOne(x => x.DeclaracionSat).WithMany().HasForeignKey(x => x.DeclaracionSatId)
                    .OnDelete(DeleteBehavior.NoAction);
                e.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId)
                    .OnDelete(DeleteBehavior.NoAction);
            });

            b.Entity<EnvioContabilidad>(e =>
            {
                // Submissions are ordered newest first within each company.
                e.HasIndex(x => new { x.EmpresaId, x.CreatedUtc }).IsDescending(false, true)
                    .HasDatabaseName("IX_EnviosContabilidad_Empresa_Creado");
                e.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId)
                    .OnDelete(DeleteBehavior.NoAction);
            });

            // A second block for AcuseContabilidad that adds the ZIP path width.
            b.Entity<AcuseContabilidad>(e =>
            {
                e.Property(x => x.RutaZip).HasMaxLength(500);
            });

            b.Entity<VisorFactura>(e =>
            {
                // Unique per company here: the same UUID may appear under different companies.
                // This differs from CfdiDescargado, where the UUID is unique across the whole
                // table.
                e.HasIndex(x => new { x.EmpresaId, x.Uuid }).IsUnique();
                e.HasIndex(x => new { x.EmpresaId, x.EstadoSat });
                // Descending issue date, so a company's invoice list can be read newest first.
                e.HasIndex(x => new { x.EmpresaId, x.FechaEmision }).IsDescending(false, true);
                e.Property(x => x.Estado).HasMaxLength(50);
                // CuentasPorCobraSat, Serie and Folio have fixed text widths.
                e.Property(x => x.CuentasPorCobraSat).HasMaxLength(50);
                e.Property(x => x.Serie).HasMaxLength(25);
                e.Property(x => x.Folio).HasMaxLength(40);
                e.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId)
                    .OnDelete(DeleteBehavior.NoAction);
            });

            b.Entity<VisorNominaMes>(e =>
            {
                // A payroll receipt UUID is unique within a company and fiscal year.
                e.HasIndex(x => new { x.EmpresaId, x.Ejercicio, x.Uuid }).IsUnique();
                e.HasIndex(x => new { x.EmpresaId, x.Ejercicio, x.Periodo });
                e.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId)
                    .OnDelete(DeleteBehavior.NoAction);
            });

            b.Entity<AvisoInfonavit>(e =>
            {
                // At most one notice per company, year, month and AnchoSmlmv value.
                e.HasIndex(x => new { x.EmpresaId, x.Ejercicio, x.Mes, x.AnchoSmlmv }).IsUnique()
                    .HasDatabaseName("IX_AvisosInfonavit_Periodo");
                e.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId)
                    .OnDelete(DeleteBehavior.NoAction);
            });

            b.Entity<ValorInfonavit>(e =>
            {
                // Non-unique lookup index over the full validity range.
                e.HasIndex(x => new { x.EmpresaId, x.AnchoSmlmv, x.VigenciaInicio, x.VigenciaFin })
                    .HasDatabaseName("IX_ValoresInfonavit_Empresa_Vigencia");
                // Two values for the same company and AnchoSmlmv cannot start on the same
                // VigenciaInicio. Ranges that start on different days are accepted even when they
                // overlap, because no overlap check is made by this mapping.
                e.HasIndex(x => new { x.EmpresaId, x.AnchoSmlmv, x.VigenciaInicio })
                    .IsUnique()
                    .HasDatabaseName("IX_ValoresInfonavit_Vigencia_Unica");
                e.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId)
                    .OnDelete(DeleteBehavior.NoAction);
            });

            // Repeats the VisorNominaAnual company link declared above with the same settings.
            // After EF Core merges the two, the model is unchanged.
            b.Entity<VisorNominaAnual>(e =>
            {
                e.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId)
                    .OnDelete(DeleteBehavior.NoAction);
            });

            // Repeats the NotificacionBuzon company link with identical settings.
            b.Entity<NotificacionBuzon>(e =>
            {
                e.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId)
                    .OnDelete(DeleteBehavior.NoAction);
            });

            b.Entity<NotificacionPorAbrirBuzon>(e =>
            {
                // A folio is unique per company, so each unopened notification is stored once.
                e.HasIndex(x => new { x.EmpresaId, x.Folio }).IsUnique()
                    .HasDatabaseName("IX_Buzon_NotificacionesPorAbrir_Empresa_Folio");
                e.Property(x => x.Folio).HasMaxLength(100);
                e.Property(x => x.RemitenteRfc).HasMaxLength(13);
                e.Property(x => x.RemitenteNombre).HasMaxLength(150);
                // The reason a notification was not opened is limited to 500 characters.
                e.Property(x => x.RazonNoAbierta).HasMaxLength(500);
                e.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId)
                    .OnDelete(DeleteBehavior.NoAction);
            });

            b.Entity<SolicitudCancelacionBuzon>(e =>
            {
                // Cancellation requests are unique by company and folio, with Estado kept in 20
                // characters.
                e.HasIndex(x => new { x.EmpresaId, x.Folio }).IsUnique()
                    .HasDatabaseName("IX_Buzon_SolicitudesCancelacion_Empresa_Folio");
                e.Property(x => x.Folio).HasMaxLength(100);
                e.Property(x => x.Estado).HasMaxLength(20);
                e.Property(x => x.RemitenteRfc).HasMaxLength(13);
                e.Property(x => x.RemitenteNombre).HasMaxLength(150);
                e.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId)
                    .OnDelete(DeleteBehavior.NoAction);
            });

            b.Entity<ComunicadoBuzon>(e =>
            {
                // Communications are unique by company and folio.
                e.HasIndex(x => new { x.EmpresaId, x.Folio }).IsUnique()
                    .HasDatabaseName("IX_Buzon_Comunicados_Empresa_Folio");
                e.Property(x => x.Folio).HasMaxLength(100);
                e.Property(x => x.Asunto).HasMaxLength(500);
                e.Property(x => x.RemitenteRfc).HasMaxLength(13);
                e.Property(x => x.RemitenteNombre).HasMaxLength(150);
                e.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId)
                    .OnDelete(DeleteBehavior.NoAction);
            });

            b.Entity<ObligacionFiscal>(e =>
            {
                // One obligation row per company, declaration type, year and period. A second row
                // for the same combination fails.
                e.HasIndex(x => new { x.EmpresaId, x.TipoDeclaracion, x.Ejercicio, x.Periodo }).IsUnique()
                    .HasDatabaseName("IX_ObligacionesFiscales_UQ");
                // The navigation is named EmpresaBuzon, but the foreign key column is EmpresaId.
                e.HasOne(x => x.EmpresaBuzon).WithMany().HasForeignKey(x => x.EmpresaId)
                    .OnDelete(DeleteBehavior.NoAction);
            });

            b.Entity<RevisionValidacion>(e =>
            {
                // Unique over company, validation key, year, period and operation number. Each
                // combination is revised at most once.
                e.HasIndex(x => new { x.EmpresaBuzonId, x.ClaveValidacion, x.Ejercicio, x.Periodo, x.NumeroOperacion }).IsUnique()
                    .HasDatabaseName("IX_RevisionesValidacion_UQ");
                e.HasOne(x => x.EmpresaBuzon).WithMany().HasForeignKey(x => x.EmpresaBuzonId)
                    .OnDelete(DeleteBehavior.NoAction);
                // Both notification flags default to false in the database. Inserting false gives
                // the same result, because EF Core omits the CLR default.
                e.Property(x => x.ValidacionNotificada).HasDefaultValue(false);
                e.Property(x => x.ResultadoNotificado).HasDefaultValue(false);
            });

            b.Entity<ValidacionDesactivada>(e =>
            {
                // A validation can be disabled once per company.
                e.HasIndex(x => new { x.EmpresaId, x.ClaveValidacion }).IsUnique()
                    .HasDatabaseName("IX_ValidacionesDesactivadas_UQ");
            });

            b.Entity<RegimenConstancia>(e =>
            {
                // Regimes are indexed by their constancia, the key that the cascade from
                // ConstanciaFiscal uses.
                e.HasIndex(x => x.ConstanciaId);
            });

            // Notas de avance persistidas de cada pendiente.
            b.Entity<PendienteCliente>(e =>
            {
                // Lets a company's pending items be listed by creation time.
                e.HasIndex(x => new { x.EmpresaId, x.CreadoUtc })
                    .HasDatabaseName("IX_PendientesCliente_Empresa_Creado");
                e.Property(x => x.Titulo).HasMaxLength(200);
                // Clasificacion is stored as its string form in up to 25 characters.
                e.Property(x => x.Clasificacion).HasConversion<string>().HasMaxLength(25);
                e.Property(x => x.TareasPendientes).HasMaxLength(4000);
                e.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId)
                    .OnDelete(DeleteBehavior.NoAction);
            });
            b.Entity<PendienteInstalacion>(e =>
            {
                // The key is declared explicitly on Id.
                e.HasKey(x => x.Id);
            });
            b.Entity<ActividadPendiente>(e =>
            {
                e.HasIndex(x => x.PendienteClienteId)
                    .HasDatabaseName("IX_ActividadesPendiente_Pendiente");
                e.Property(x => x.Texto).HasMaxLength(4000);
                // Activities are deleted with their pending item. The pending item itself is not
                // deleted with its company, because that link is NoAction.
                e.HasOne(x => x.Pendiente).WithMany().HasForeignKey(x => x.PendienteClienteId)
                    .OnDelete(DeleteBehavior.Cascade);
            });
            b.Entity<EvaluacionPendientes>(e =>
            {
                e.HasIndex(x => new { x.EmpresaId, x.CorreoRemitente })
                    .HasDatabaseName("IX_EvaluacionesPendientes_Empresa_Correo");
                // 320 characters is the usual upper bound for an email address: 64 for the local
                // part, one for the at sign and 255 for the domain.
                e.Property(x => x.CorreoRemitente).HasMaxLength(320);
                e.Property(x => x.Asunto).HasMaxLength(1000);
                e.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId)
                    .OnDelete(DeleteBehavior.NoAction);
            });

            // Tareas administrables del servicio de despacho de pendientes recurrentes.
            b.Entity<RecurrenteDespacho>(e =>
            {
                // Lets the active recurring tasks of a company be found through one index.
                e.HasIndex(x => new { x.EmpresaId, x.Activa })
                    .HasDatabaseName("IX_RecurrentesDespacho_Empresa_Activa");
                e.Property(x => x.Titulo).HasMaxLength(200);
                e.Property(x => x.Mensaje).HasMaxLength(4000);
                e.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId)
                    .OnDelete(DeleteBehavior.NoAction);
            });
            b.Entity<HoraPendiente>(e =>
            {
                e.HasIndex(x => x.RecurrenteDespachoId)
                    .HasDatabaseName("IX_HorasPendiente_Recurrente");
                // Five characters, enough for a value such as 08:30.
                e.Property(x => x.Hora).HasMaxLength(5);
                // Scheduled hours are deleted with their recurring task.
                e.HasOne(x => x.RecurrenteDespacho).WithMany().HasForeignKey(x => x.RecurrenteDespachoId)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            // Reglas de facilidades fiscales y exclusiones de obligación.
            b.Entity<DescargaXML.Core.Facilidades.ReglaFacilidad>(e =>
            {
                // One rule per company and Clave. A second rule with the same key fails on insert.
                e.HasIndex(x => new { x.EmpresaId, x.Clave }).IsUnique()
                    .HasDatabaseName("IX_ReglasFacilidad_Empresa_Clave");
                e.Property(x => x.Clave).HasMaxLength(40);
                // EstadoUpstream and Justificacion are limited to 120 and 500 characters.
                e.Property(x => x.EstadoUpstream).HasMaxLength(120);
                e.Property(x => x.Justificacion).HasMaxLength(500);
                e.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId)
                    .OnDelete(DeleteBehavior.NoAction);
            });
            b.Entity<DescargaXML.Core.Facilidades.ExclusionObligacion>(e =>
            {
                // An exclusion is unique per company, obligation key, declaration type, year and
                // period.
                e.HasIndex(x => new { x.EmpresaId, x.ClaveObligacion, x.TipoDeclaracion, x.Ejercicio, x.Periodo })
                    .IsUnique()
                    .HasDatabaseName("IX_ExclusionesObligacion_Empresa_Obligacion");
                e.Property(x => x.ClaveObligacion).HasMaxLength(40);
                e.Property(x => x.Justificacion).HasMaxLength(500);
                e.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId)
                    .OnDelete(DeleteBehavior.NoAction);
            });

            // Configuración del IVA como bloque por empresa/ejercicio/periodo.
            b.Entity<ConfiguracionIva>(e =>
            {
                // One IVA configuration per company and period. A second one for the same period
                // fails, so changes must update the existing row.
                e.HasIndex(x => new { x.EmpresaId, x.Ejercicio, x.Periodo }).IsUnique()
                    .HasDatabaseName("IX_ConfiguracionesIva_Periodo");
                e.Property(x => x.DecidioPor).HasMaxLength(256);
                e.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId)
                    .OnDelete(DeleteBehavior.NoAction);
            });
            b.Entity<DecisionIvaCfdi>(e =>
            {
                // Non-unique period index, so many CFDI decisions may exist per period. No Empresa
                // relationship is declared for this entity here.
                e.HasIndex(x => new { x.EmpresaId, x.Ejercicio, x.Periodo })
                    .HasDatabaseName("IX_DecisionesIvaCfdi_Periodo");
                e.Property(x => x.DecidioPor).HasMaxLength(256);
                e.Property(x => x.Notas).HasMaxLength(1000);
            });
            // Payment decisions use the same non-unique period index and widths as CFDI decisions.
            b.Entity<DecisionIvaPago>(e =>
            {
                e.HasIndex(x => new { x.EmpresaId, x.Ejercicio, x.Periodo })
                    .HasDatabaseName("IX_DecisionesIvaPago_Periodo");
                e.Property(x => x.DecidioPor).HasMaxLength(256);
                e.Property(x => x.Notas).HasMaxLength(1000);
            });
            b.Entity<ConceptoPedimento>(e =>
            {
                // Concepts are stored in the table named ConceptosPedimento.
                e.ToTable("ConceptosPedimento");
                e.HasIndex(x => new { x.EmpresaId, x.Ejercicio, x.Periodo })
                    .HasDatabaseName("IX_ConceptosPedimento_Periodo");
                // A pedimento appears once per company and period. The non-unique index above
                // serves reads of a whole period.
                e.HasIndex(x => new { x.EmpresaId, x.Ejercicio, x.Periodo, x.Pedimento })
                    .IsUnique()
                    .HasDatabaseName("IX_ConceptosPedimento_Pedimento_UQ");
                e.Property(x => x.Aduana).HasMaxLength(80);
                e.Property(x => x.Regimen).HasMaxLength(20);
                e.Property(x => x.Patente).HasMaxLength(40);
                // Contribuciones is kept as text of up to 200 characters.
                e.Property(x => x.Contribuciones).HasMaxLength(200);
                e.Property(x => x.ImprimioPor).HasMaxLength(256);
                e.Property(x => x.Notas).HasMaxLength(1000);
            });
            b.Entity<CfdiConcepto>(e =>
            {
                e.ToTable("CfdisConcepto");
                // The UUID is unique across the whole table, so one row per CFDI, regardless of
                // company.
                e.HasIndex(x => x.Uuid).IsUnique()
                    .HasDatabaseName("IX_CfdisConcepto_Uuid_UQ");
                e.HasIndex(x => new { x.EmpresaId, x.Ejercicio, x.Periodo })
                    .HasDatabaseName("IX_CfdisConcepto_Periodo");
                // An issuer RFC index supports lookups by supplier.
                e.HasIndex(x => x.RfcEmisor)
                    .HasDatabaseName("IX_CfdisConcepto_RfcEmisor");
                e.Property(x => x.NombreEmisor).HasMaxLength(300);
                // IVA and the transferred-tax total keep two decimal places.
                e.Property(x => x.Iva).HasColumnType("decimal(18,2)");
                e.Property(x => x.TotalImpuestosTrasladados).HasColumnType("decimal(18,2)");
                e.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId)
                    .OnDelete(DeleteBehavior.NoAction);
            });
            // Impuestos de cada concepto, base de la determinación del IVA por
            // tasa. Se conserva la relación 1:N (no se colapsa a
            // campos aparentes en CfdiConcepto) porque un concepto puede traer
            // varios traslados de distinto importe o tasa.
            b.Entity<CfdiConceptoImpuesto>(e =>
            {
                // Concept taxes are stored in the table named CfdisConceptoImpuesto.
                e.ToTable("CfdisConceptoImpuesto");
                e.HasIndex(x => new { x.EmpresaId, x.Ejercicio, x.Periodo })
                    .HasDatabaseName("IX_CfdisConceptoImpuesto_Periodo");
                // Non-unique, so one concept index inside a UUID can carry several tax rows.
                e.HasIndex(x => new { x.Uuid, x.ConceptoIndice })
                    .HasDatabaseName("IX_CfdisConceptoImpuesto_Uuid_Concepto");
                // The rate keeps six decimals, and base and amount keep two.
                e.Property(x => x.TasaOCuota).HasColumnType("decimal(18,6)");
                e.Property(x => x.Base).HasColumnType("decimal(18,2)");
                e.Property(x => x.Importe).HasColumnType("decimal(18,2)");
                e.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId)
                    .OnDelete(DeleteBehavior.NoAction);
            });
            b.Entity<DecisionIvaPedimento>(e =>
            {
                // A pedimento decision is unique per company and period.
                e.HasIndex(x => new { x.EmpresaId, x.Ejercicio, x.Periodo, x.Pedimento }).IsUnique()
                    .HasDatabaseName("IX_DecisionesIvaPedimento_Pedimento_UQ");
                e.Property(x => x.DecidioPor).HasMaxLength(256);
                e.Property(x => x.Notas).HasMaxLength(1000);
            });
            // Una fila por proveedor de importación y mes.
            b.Entity<ProveedorImportacionDiot>(e =>
            {
                // The period index serves reading all importing suppliers of a month.
                e.HasIndex(x => new { x.EmpresaId, x.Ejercicio, x.Periodo })
                    .HasDatabaseName("IX_ProveedorImportacionDiot_Periodo");
                // The unique key includes NombreProveedor. The same RfcProveedor written under two
                // spellings of the name therefore gives two rows for the same month.
                e.HasIndex(x => new { x.EmpresaId, x.Ejercicio, x.Periodo, x.TipoIdProveedor, x.RfcProveedor, x.NombreProveedor })
                    .IsUnique()
                    .HasDatabaseName("IX_ProveedorImportacionDiot_Proveedor_UQ");
                e.Property(x => x.PaisProveedor).HasMaxLength(10);
                // RfcProveedor allows 20 characters, wider than the 13 used for company RFCs.
                e.Property(x => x.RfcProveedor).HasMaxLength(20);
                e.Property(x => x.NombreProveedor).HasMaxLength(300);
                // All import amounts are stored with two decimal places.
                e.Property(x => x.ImporteBaseAlBase).HasColumnType("decimal(18,2)");
                e.Property(x => x.Iva16Importacion).HasColumnType("decimal(18,2)");
                e.Property(x => x.Iva8Importacion).HasColumnType("decimal(18,2)");
                e.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId)
                    .OnDelete(DeleteBehavior.NoAction);
            });
            b.Entity<RepartoImportacionDiot>(e =>
            {
                // Allocation rows use the table name RepartoImportacionDiot.
                e.ToTable("RepartoImportacionDiot");
                e.HasIndex(x => new { x.EmpresaId, x.Ejercicio, x.Periodo })
                    .HasDatabaseName("IX_RepartoImportacionDiot_Periodo");
                // Same key as ProveedorImportacionDiot plus Pedimento. One supplier-month can be
                // spread over several rows, one per pedimento.
                e.HasIndex(x => new { x.EmpresaId, x.Ejercicio, x.Periodo, x.TipoIdProveedor, x.RfcProveedor, x.NombreProveedor, x.Pedimento })
                    .IsUnique()
                    .HasDatabaseName("IX_RepartoImportacionDiot_Pedimento_UQ");
                e.Property(x => x.PaisProveedor).HasMaxLength(10);
                e.Property(x => x.RfcProveedor).HasMaxLength(20);
                e.Property(x => x.NombreProveedor).HasMaxLength(300);
                e.Property(x => x.ImporteBaseAlBase).HasColumnType("decimal(18,2)");
                e.Property(x => x.Iva16Importacion).HasColumnType("decimal(18,2)");
                e.Property(x => x.Iva8Importacion).HasColumnType("decimal(18,2)");
                // ImporteOmitidoPorTasa also keeps two decimals, like the other amounts.
                e.Property(x => x.ImporteOmitidoPorTasa).HasColumnType("decimal(18,2)");
                e.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId)
                    .OnDelete(DeleteBehavior.NoAction);
            });
            b.Entity<DeterminacionIva>(e =>
            {
                // Non-unique period index, so several determinations may be stored for one period.
                e.HasIndex(x => new { x.EmpresaId, x.Ejercicio, x.Periodo })
                    .HasDatabaseName("IX_DeterminacionIva_Periodo");
                // Every paid, creditable, transferred and caused IVA amount keeps two decimal
                // places.
                e.Property(x => x.TotalIvaPagado).HasColumnType("decimal(18,2)");
                e.Property(x => x.Iva16Ad).HasColumnType("decimal(18,2)");
                e.Property(x => x.Iva8Ad).HasColumnType("decimal(18,2)");
                e.Property(x => x.TotalIvaPagadoAcreditable).HasColumnType("decimal(18,2)");
                e.Property(x => x.TotalVentasYOSimilares).HasColumnType("decimal(18,2)");
                e.Property(x => x.Iva16Traslado).HasColumnType("decimal(18,2)");
                e.Property(x => x.Iva8Traslado).HasColumnType("decimal(18,2)");
                e.Property(x => x.TotalIvaCausado).HasColumnType("decimal(18,2)");
                e.Property(x => x.ImporteObtenidoPorTasa).HasColumnType("decimal(18,2)");
                e.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId)
                    .OnDelete(DeleteBehavior.NoAction);
            });
            b.Entity<TerceroDiot>(e =>
            {
                e.HasIndex(x => new { x.EmpresaId, x.Ejercicio, x.Periodo })
                    .HasDatabaseName("IX_TerceroDiot_Periodo");
                // One row per company, period, third-party type, RFC and name, the same shape as
                // the import supplier key.
                e.HasIndex(x => new { x.EmpresaId, x.Ejercicio, x.Periodo, x.TipoTercero, x.RfcTercero, x.NombreTercero })
                    .IsUnique()
                    .HasDatabaseName("IX_TerceroDiot_Tercero_UQ");
                e.Property(x => x.RfcTercero).HasMaxLength(20);
                e.Property(x => x.NombreTercero).HasMaxLength(300);
                // Tasa16 and Tasa8 totals keep two decimals.
                e.Property(x => x.TotalTasa16).HasColumnType("decimal(18,2)");
                e.Property(x => x.TotalTasa16ImportacionIva).HasColumnType("decimal(18,2)");
                e.Property(x => x.TotalTasa16CausadoRegistrado).HasColumnType("decimal(18,2)");
                e.Property(x => x.TotalTasa8).HasColumnType("decimal(18,2)");
                e.Property(x => x.TotalTasa8ImportacionIva).HasColumnType("decimal(18,2)");
                e.Property(x => x.TotalTasa8CausadoRegistrado).HasColumnType("decimal(18,2)");
                e.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId)
                    .OnDelete(DeleteBehavior.NoAction);
            });
            b.Entity<OperacionTerceroDiot>(e =>
            {
                e.ToTable("OperacionTerceroDiot");
                e.HasIndex(x => new { x.EmpresaId, x.Ejercicio, x.Periodo })
                    .HasDatabaseName("IX_OperacionTerceroDiot_Periodo");
                // Uses the same unique third-party key as TerceroDiot, in its own table
                // OperacionTerceroDiot.
                e.HasIndex(x => new { x.EmpresaId, x.Ejercicio, x.Periodo, x.TipoTercero, x.RfcTercero, x.NombreTercero })
                    .IsUnique()
                    .HasDatabaseName("IX_OperacionTerceroDiot_Tercero_UQ");
                e.Property(x => x.RfcTercero).HasMaxLength(20);
                e.Property(x => x.NombreTercero).HasMaxLength(300);
                e.Property(x => x.Tasa16Traslado).HasColumnType("decimal(18,2)");
                e.Property(x => x.Tasa16TrasladoImportacionIva).HasColumnType("decimal(18,2)");
                e.Property(x => x.Tasa16CausadoRegistrado).HasColumnType("decimal(18,2)");
                e.Property(x => x.Tasa8Traslado).HasColumnType("decimal(18,2)");
                e.Property(x => x.Tasa8TrasladoImportacionIva).HasColumnType("decimal(18,2)");
                e.Property(x => x.Tasa8CausadoRegistrado).HasColumnType("decimal(18,2)");
                e.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId)
                    .OnDelete(DeleteBehavior.NoAction);
            });
            b.Entity<DevolucionIva>(e =>
            {
                // Refunds are indexed by period, and their two rate amounts keep two decimals.
                e.HasIndex(x => new { x.EmpresaId, x.Ejercicio, x.Periodo })
                    .HasDatabaseName("IX_DevolucionIva_Periodo");
                e.Property(x => x.Tasa16).HasColumnType("decimal(18,2)");
                e.Property(x => x.Tasa8).HasColumnType("decimal(18,2)");
                e.HasOne(x => x.Empresa).WithMany().HasForeignKey(x => x.EmpresaId)
                    .OnDelete(DeleteBehavior.NoAction);
            });

            // ----------------------------------------------------------------
            // DO-251 — infraestructura no duplicable por empresa y equipo.
            // Solo el CRUD conserva las entidades puente que apuntan a la matriz
            // documental legacy eliminada de DescargaXML.Core.Datos.
            b.Entity<LicenciaInstalacion>(e =>
            {
                // Único activo por (Empresa, Producto, Origen). IsActiva es el discriminador que
                // permite históricos sin activo (PERMANENTE no reemplaza por failover).
                e.HasIndex(x => new { x.EmpresaId, x.Producto, x.Origen, x.IsActiva })
                 .HasDatabaseName("IX_LicenciasInstalacion_Activa");

                // Identificador didáctico inmutable: DSxxxxxxxxxxxx.
                e.HasIndex(x => x.IdOperativo).IsUnique()
                 .HasDatabaseName("IX_LicenciasInstalacion_IdOperativo");

                // IdOperativo allows 12 characters and is unique, so every licence carries its own
                // operational id.
                e.Property(x => x.IdOperativo).HasMaxLength(12);
                // Product and origin are stored as their string forms, are mandatory and fit in 20
                // characters.
                e.Property(x => x.Producto).HasConversion<string>().HasMaxLength(20).IsRequired();
                e.Property(x => x.Origen).HasConversion<string>().HasMaxLength(20).IsRequired();
                // QuienOtorga is a mandatory text column of up to 256 characters.
                e.Property(x => x.QuienOtorga).HasMaxLength(256).IsRequired();
                e.Property(x => x.Notas).HasMaxLength(1000);
                // Instalacion is mandatory and limited to 64 characters.
                e.Property(x => x.Instalacion).HasMaxLength(64).IsRequired();
                e.Property(x => x.MotivoRevocacion).HasMaxLength(500);
                e.Property(x => x.RevocadoPor).HasMaxLength(256);

                // Relaciones: Empresa se conserva (matriz legacy, no migrada); el Equipo y el usuario que
                // otorgó/revocó se cascadean porque, migrados a la identidad única, apuntan a una matriz
                // ya eliminada de Datos. El renglón de la licencia sí conserva los datos que apuntaba.
                e.HasOne(x => x.Empresa).WithMany()
                 .HasForeignKey(x => x.EmpresaId)
                 .OnDelete(DeleteBehavior.Cascade);

                // Deleting the Equipo deletes its licences. Equipo itself cascades from Usuario,
                // so deleting a user can also remove licences through that path.
                e.HasOne(x => x.Equipo).WithMany()
                 .HasForeignKey(x => x.EquipoId)
                 .OnDelete(DeleteBehavior.Cascade);

                // The granting user link cascades, so deleting that user deletes the licence rows
                // that name them.
                e.HasOne(x => x.UsuarioOtorga).WithMany()
                 .HasForeignKey(x => x.UsuarioOtorgaId)
                 .OnDelete(DeleteBehavior.Cascade);

                // The revoking user link cascades the same way.
                e.HasOne(x => x.RevocadoPorUsuario).WithMany()
                 .HasForeignKey(x => x.RevocadoPorUsuarioId)
                 .OnDelete(DeleteBehavior.Cascade);
                // Las solicitudes de actualización y las licencias no son duplicables por cuenta ni por
                // equipo: tienen su pantalla de administración.
            });

            b.Entity<DescargaXML.Core.Actualizaciones.SolicitudActualizacion>(e =>
            {
                // Requests are indexed by Status, so queries for requests in a given state can
                // seek.
                e.HasIndex(x => x.Status).HasDatabaseName("IX_SolicitudesActualizacion_Status");
                // Empresa here is a text column of up to 250 characters, not a navigation to the
                // Empresa entity.
                e.Property(x => x.Empresa).HasMaxLength(250);
                e.Property(x => x.Cuenta).HasMaxLength(256);
                // Sin equipo: la solicitud se genera desde la cuenta, sin abrir una aplicación
                // instalada, y esta columna acepta nulos.
                e.Property(x => x.IdHw).HasMaxLength(64);
                // Declared with no facets, so JsonProps keeps the default column mapping for its
                // type.
                e.Property(x => x.JsonProps);
                // The 64-character limits on CreadoUtc and ProcesadoUtc shape the columns only if
                // those properties are strings.
                e.Property(x => x.CreadoUtc).HasMaxLength(64);
                e.Property(x => x.ProcesadoUtc).HasMaxLength(64);
                // Status is stored as its string form in 20 characters, so the Status index orders
                // and filters on that text.
                e.Property(x => x.Status).HasConversion<string>().HasMaxLength(20);
                // ArtifactId is limited to 32 characters.
                e.Property(x => x.ArtifactId).HasMaxLength(32);
            });
        }
    }
}
