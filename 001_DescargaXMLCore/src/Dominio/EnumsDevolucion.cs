namespace DescargaXML.Core.Dominio;

/// <summary>Qué tipo de aviso es</summary>
public enum ClasificacionAviso
{
    /// <summary>
    /// Starts at 1; 0 is not a valid classification.
    /// </summary>
    Retencion = 1,
    Modificacion = 2,
    Suspension = 3
}

/// <summary>Para saber qué valor del INFONAVIT se guarda</summary>
public enum ConceptoValorInfonavit
{
    Umi = 1,
    SeguroDanos = 2
}

/// <summary>A dónde va el IVA de un CFDI recibido</summary>
public enum DestinoIva
{
    /// <summary>
    /// Gravado is zero, the value of an unset destination.
    /// </summary>
    Gravado = 0,
    Exento = 1,
    UsoComun = 2,
    Porcentaje = 3
}

/// <summary>Por dónde entra la conexión de un agente MCP</summary>
public enum EntradaMcp
{
    /// <summary>Autorización normal, en el navegador</summary>
    OAuth = 0,

    /// <summary>Un token personal por agente: sin OAuth, para los MCP que no lo hablan</summary>
    TokenPersonal = 1
}

/// <summary>Cómo terminó la actualización de la lista de EFOS</summary>
public enum EstadoActualizacionEfos
{
    Exitosa = 1,
    Fallida = 2,
    EnEjecucion = 3
}

/// <summary>
/// NoSeLee has no explicit value and takes 6, one past SinPermiso; inserting a member before it
/// changes that number.
/// </summary>
public enum EstadoBaseContable
{
    /// <summary>Todavía no se ha leído</summary>
    SinRevisar = 0,

    /// <summary>Está y no ha cambiado</summary>
    Vigente = 1,

    /// <summary>Está, pero alguien cambió su identificador</summary>
    IdentificadorCambiado = 2,

    /// <summary>Está, pero pertenece a otro RFC</summary>
    RfcDistinto = 3,

    NoExiste = 4,

    /// <summary>El servicio corre con una cuenta que no alcanza a verla</summary>
    SinPermiso = 5,

    /// <summary>Existe pero no se pudo abrir ni leer</summary>
    NoSeLee
}

/// <summary>Estado del CFDI en la empresa</summary>
public enum EstadoCfdi
{
    /// <summary>Está en el SAT y aún no se ha descargado</summary>
    Conocido = 0,

    /// <summary>Ya está en la base y su XML en el almacén</summary>
    Descargado = 1,

    CargadoDalriren = 2,

    /// <summary>Falla técnica en la descarga</summary>
    ErrorDescarga = 3,

    ErrorCargaDalriren = 4
}

/// <summary>Situación del comprobante ante el SAT</summary>
public enum EstadoComprobante
{
    Vigente = 0,
    Cancelado = 1
}

/// <summary>
/// Numeric order is not progress: Rechazada and Fallida sort after Terminada, so &lt; or &gt; says
/// nothing about how far a deletion got.
/// </summary>
public enum EstadoEliminacionEmpresa
{
    /// <summary>Se registró la solicitud</summary>
    Pendiente = 0,
    Respaldando = 1,
    Borrando = 2,
    Terminada = 3,
    Rechazada = 4,
    Fallida = 5
}

/// <summary>Cómo terminó el envío de un aviso</summary>
public enum EstadoEnvioAviso
{
    Enviado = 1,
    Fallido = 2,
    Omitido = 3
}

/// <summary>Resultado de leer los ingresos de una declaración</summary>
public enum EstadoIngresosDeclaracion
{
    /// <summary>No se pudieron leer</summary>
    SinLeer = 0,

    /// <summary>Se leyeron</summary>
    Leidos = 1,

    /// <summary>La declaración no tiene sección de ingresos</summary>
    SinSeccion = 2,

    /// <summary>Los números no cuadran: el usuario revisa</summary>
    NoCuadra = 3
}

/// <summary>Estado de un intento de descarga del portal</summary>
public enum EstadoIntentoPortalSat
{
    /// <summary>
    /// Pendiente is zero, the value of an unset attempt state.
    /// </summary>
    Pendiente = 0,
    EnProceso = 1,
    Exitoso = 2,
    Fallido = 3
}

/// <summary>Estado de un lote de descarga</summary>
public enum EstadoLote
{
    /// <summary>
    /// Numbering is not the order of steps: Completado (5) and SinRespuestaSat (6) come after Error
    /// (4).
    /// </summary>
    Pendiente = 0,
    Solicitado = 1,
    EnProceso = 2,
    Listo = 3,
    Error = 4,
    Completado = 5,
    SinRespuestaSat = 6
}

/// <summary>Qué se verificó del pago de una declaración</summary>
public enum EstadoPagoDeclaracion
{
    /// <summary>Todavía nadie ha confirmado si se pagó</summary>
    SinConfirmar = 0,

    Pagado = 1,

    NoPagado = 2,

    NoAplica = 3
}

/// <summary>
/// Starts at 1; 0 matches no state.
/// </summary>
public enum EstadoPendiente
{
    /// <summary>Sigue sin resolverse</summary>
    Abierto = 1,

    /// <summary>El usuario lo marcó resuelto</summary>
    ResueltoPorUsuario = 2,

    Cerrado = 3
}

/// <summary>
/// Starts at 1; 0 matches no state.
/// </summary>
public enum EstadoRespaldo
{
    Pendiente = 1,
    EnCurso = 2,
    Hecho = 3,
    Fallo = 4
}

/// <summary>Estatus del envío de contabilidad electrónica</summary>
public enum EstatusEnvioContabilidad
{
    Recibido = 1,

    Aceptado = 2,

    Rechazado = 3,

    /// <summary>
    /// Jumps to 9, leaving 4 to 8 unused.
    /// </summary>
    Otro = 9
}

/// <summary>A qué familia pertenece la declaración</summary>
public enum FamiliaDeclaracion
{
    Mensual = 1,

    Diot = 2,

    Anual = 3
}

/// <summary>Cada cuánto se mandan los avisos</summary>
public enum FrecuenciaAvisos
{
    /// <summary>
    /// Nunca is a member, not the absence of a value; 0 matches none of these.
    /// </summary>
    Diario = 1,
    LunesMiercolesViernes = 2,
    Semanal = 3,
    Nunca = 4
}

/// <summary>Cada cuánto se repite una actividad</summary>
public enum FrecuenciaRecurrente
{
    Semanal = 1,
    Quincenal = 2,
    Mensual = 3,
    Bimestral = 4,
    Trimestral = 5,
    Anual = 6
}

/// <summary>Fuentes de la detección de pendientes</summary>
[Flags]
public enum FuentePendientes
{
    /// <summary>
    /// Flags: one bit per source, so a set of sources is an OR of these values.
    /// </summary>
    Ninguna = 0,
    Declaraciones = 1,
    Opiniones = 2,
    DocumentosVigentes = 4,
    Contabilizacion = 8,
    ErroresTecnicos = 16,
    CancelacionesTardias = 32,
    ContabilidadElectronica = 64,
    VisorSat = 128,
    Anticipos = 256,
    Efos = 512,
    Facilidades = 1024,
    BuzonTributario = 2048,
    Infonavit = 4096,
    IngresosDeclarados = 8192,
    Validaciones = 16384,
    Ieps = 32768,
    Nomina = 65536,
    /// <summary>
    /// 131071 is 2^17 − 1, the OR of all seventeen sources above; a new source at 131072 has to be
    /// added here too.
    /// </summary>
    Todas = 131071
}

/// <summary>Quién emite la opinión de cumplimiento</summary>
public enum InstitucionOpinion
{
    Sat = 1,
    Imss = 2
}

/// <summary>Cómo se acredita el IVA</summary>
public enum MetodoIva
{
    TodoAcreditable = 0,
    ProporcionMensual = 1,
    FactorAnual = 2
}

/// <summary>Qué se pide en una solicitud de descarga</summary>
public enum ModalidadSolicitud
{
    Cfdi = 0,
    Metadata = 1,
    Folio = 2
}

/// <summary>De dónde sale el certificado HTTPS</summary>
public enum ModoCertificado
{
    /// <summary>
    /// Starts at 1; 0 names no certificate source.
    /// </summary>
    TsPlus = 1,
    LetsEncrypt = 2,
    Manual = 3
}

/// <summary>De dónde salió: lo arma la persona a mano o lo detectó el servicio</summary>
public enum OrigenActividad
{
    /// <summary>
    /// Web is zero, so a record without an explicit origin counts as made by hand.
    /// </summary>
    Web = 0,
    Ia = 1
}

public enum OrigenActualizacionEfos
{
    /// <summary>Del programador de tareas, el día configurado</summary>
    Automatica = 1,

    /// <summary>Del botón, para no esperar al día</summary>
    Manual = 2
}

/// <summary>Dónde nació el aviso</summary>
public enum OrigenAviso
{
    ReportePdf = 1,

    Servicio = 2
}

/// <summary>Quién eligió la base contable</summary>
public enum OrigenBaseContable
{
    /// <summary>La encontró el servicio</summary>
    Detectada = 0,

    /// <summary>La escogió el usuario</summary>
    ElegidaPorUsuario = 1
}

/// <summary>De dónde sale el factor de IVA</summary>
public enum OrigenFactorIva
{
    /// <summary>Lo calcula el sistema</summary>
    Calculado = 0,

    /// <summary>Lo captura el usuario a mano</summary>
    Capturado = 1
}

/// <summary>
/// Manual is zero, the value of an unset origin.
/// </summary>
public enum OrigenLote
{
    /// <summary>Solicitado a mano desde la pantalla</summary>
    Manual = 0,

    /// <summary>Lo arma el programador de tareas</summary>
    Automatico = 1,

    /// <summary>Lo subió el usuario a mano</summary>
    Subido = 2,

    /// <summary>Lo trajo la IA</summary>
    Ia = 3
}

/// <summary>Dónde aparece el menú en las ventanas de empresa</summary>
public enum PosicionMenu
{
    /// <summary>En el borde de arriba</summary>
    Arriba = 0,

    /// <summary>En el borde de la izquierda</summary>
    Izquierda = 1
}

/// <summary>Región del estímulo de IVA a tasa 8%</summary>
public enum RegionTasa8
{
    /// <summary>
    /// Starts at 1; RubroDiot uses Norte 0 and Sur 1 for members of the same names, so map by name
    /// rather than casting.
    /// </summary>
    Norte = 1,

    Sur = 2
}

/// <summary>Qué se hace con las notas de crédito de un periodo</summary>
public enum RespuestaNotasCompensacion
{
    SinResponder = 0,

    Incluir = 1,

    Excluir = 2
}

public enum ResultadoCertificado
{
    Aplicado = 1,
    Fallido = 2,
    Quitado = 3
}

/// <summary>
/// Correcto is zero, the value of an unset result.
/// </summary>
public enum ResultadoMcp
{
    Correcto = 0,
    Rechazado = 1,
    Error = 2
}

/// <summary>
/// Starts at 1: an unset role is 0 and matches no role.
/// </summary>
public enum RolUsuario
{
    /// <summary>Acceso total, incluida la administración</summary>
    Administrador = 1,

    Supervisor = 2,

    Contador = 3,

    Admin = Administrador,
    OperadorXml = Supervisor,
    Usuario = Contador,
    Pasante = Contador
}

/// <summary>Qué nivel de seguridad pide el servidor de correo de la licencia.
/// El valor sigue a la convención de System.Net.Mail.SmtpClient (0 ninguna / 1 STARTTLS / 2 implícito)</summary>
public enum SeguridadCorreo
{
    Ninguna = 0,
    StartTls = 1,
    Ssl = 2
}

/// <summary>Sentido de la opinión del cumplimiento</summary>
public enum SentidoOpinion
{
    /// <summary>
    /// Positiva is 1 here but 3 in EstadoMesOpinion; convert by name, not by cast.
    /// </summary>
    Positiva = 1,
    Negativa = 2,
    Otra = 3
}

/// <summary>
/// Numbered from 1, unlike TipoSolicitud, where Emitidas is 0 and Recibidas 1.
/// </summary>
public enum SentidoVisor
{
    Emitidas = 1,
    Recibidas = 2
}

/// <summary>Qué tan grave es el pendiente para el cliente</summary>
public enum SeveridadPendiente
{
    /// <summary>
    /// Values rise with severity, so Alta &gt; Media &gt; Baja compares as expected and 0 is below
    /// all three.
    /// </summary>
    Baja = 1,
    Media = 2,
    Alta = 3
}

public enum SituacionEfos
{
    Presunto = 1,
    Definitivo = 2,
    Desvirtuado = 3,
    SentenciaFavorable = 4
}

/// <summary>Qué pasó con un pendiente, para el historial</summary>
public enum TipoActividadPendiente
{
    Detectado = 1,
    CambioSeveridad = 2,
    Comentario = 3,
    Pospuesto = 4,
    AplazamientoQuitado = 5,
    ResueltoPorUsuario = 6,
    Reabierto = 7,
    YaNoSeDetecta = 8,
    Reemplazado = 9,
    Creado = 10,
    Editado = 11,
    HorasCapturadas = 12,
    HorasEditadas = 13,
    HorasBorradas = 14,

    /// <summary>Otro usuario se quedó con el pendiente</summary>
    Reasignado = 15
}

public enum TipoAcuseContabilidad
{
    Recepcion = 1,
    Procesamiento = 2
}

/// <summary>A qué subcarpeta del almacén pertenece el archivo</summary>
public enum TipoArchivoAlmacen
{
    /// <summary>
    /// Same names as in TipoDocumentoPortalSat but other numbers (Constancia is 7 here, 1 there);
    /// map by name.
    /// </summary>
    DeclaracionMensual = 1,
    DeclaracionAnual = 2,
    Diot = 3,
    ContabilidadElectronica = 4,
    OpinionSat = 5,
    OpinionImss = 6,
    Constancia = 7,

    /// <summary>Lo que se baja del buzón tributario</summary>
    BuzonTributario = 8,

    /// <summary>Lo que se baja del Visor SAT de nómina</summary>
    VisorNomina = 9
}

/// <summary>Archivo que se mandó en cada envío de contabilidad</summary>
public enum TipoArchivoContabilidad
{
    /// <summary>El catálogo de cuentas</summary>
    Catalogo = 1,

    /// <summary>La balanza de comprobación</summary>
    Balanza = 2,

    /// <summary>Las pólizas</summary>
    Polizas = 3,

    /// <summary>El auxiliar de folios</summary>
    AuxiliarFolios = 4,

    /// <summary>El auxiliar de cuentas</summary>
    AuxiliarCuentas = 5,

    /// <summary>
    /// Otro is 9, leaving 6 to 8 unused after AuxiliarCuentas.
    /// </summary>
    Otro = 9
}

/// <summary>Qué documento de una declaración es</summary>
public enum TipoDocumentoDeclaracion
{
    /// <summary>La declaración en sí</summary>
    Declaracion = 1,

    /// <summary>El acuse de recepción</summary>
    Acuse = 2,

    /// <summary>El comprobante de pago</summary>
    Pago = 3
}

/// <summary>Qué se baja del portal</summary>
public enum TipoDocumentoPortalSat
{
    Constancia = 1,

    /// <summary>La opinión de cumplimiento</summary>
    Opinion = 2,

    DeclaracionMensual = 3,
    Diot = 4,
    DeclaracionAnual = 5,

    /// <summary>La opinión de cumplimiento en materia de seguridad social</summary>
    OpinionImss = 6,

    ContabilidadElectronica = 7,

    VisorSat = 8,

    /// <summary>Lo que el buzón tributario entrega</summary>
    BuzonTributario = 9
}

/// <summary>Qué clase de aviso se envió</summary>
public enum TipoEnvioAviso
{
    /// <summary>
    /// Resumen and SoloAltos carry the same numbers as in QueTocaHoy; Prueba has no counterpart
    /// there.
    /// </summary>
    Resumen = 1,
    SoloAltos = 2,
    Prueba = 3
}

/// <summary>Tipo de evento de la bitácora</summary>
public enum TipoEvento
{
    /// <summary>
    /// Zero-based; DescargaSat is the value of an unset event type.
    /// </summary>
    DescargaSat = 0,
    CargaDalriren = 1,
    Exportacion = 2,
    Reproceso = 3,
    EstatusAdd = 4,
    Contabilidad = 5,
    EstatusSat = 6,
    Usuarios = 7,
    PortalSat = 8,
    Pendientes = 9,
    Efos = 10,
    Avisos = 11,
    Licencia = 12,
    Seguridad = 13,
    CertificadoHttps = 14,
    Sistema = 15,
    Descarga = 16,
    Error = 17,
    VentanaPublica = 18,
    ConexionIa = 19
}

/// <summary>Qué clase de ingreso viene en la declaración</summary>
public enum TipoIngresoDeclarado
{
    Facturados = 1,
    ADisminuir = 2,
    Adicional = 3,
    Nominales = 4
}

/// <summary>
/// Numbered 1 to 32 with no gaps.
/// </summary>
public enum TipoPendiente
{
    Declaracion = 1,
    OpinionNegativa = 2,
    DocumentoFaltante = 3,
    EfirmaPorVencer = 4,
    CfdiSinContabilizar = 5,
    ErrorTecnico = 6,
    CancelacionTardia = 7,
    ContabilidadRechazada = 8,
    BalanzaFaltante = 9,
    Manual = 10,
    IsrNominaNoEnterado = 11,
    AnticipoPorCompletar = 12,
    ProveedorEfos = 13,
    TopeFacilidadRebasado = 14,
    CsdPorVencer = 15,
    NotificacionPorAbrir = 16,
    NotificacionRecibida = 17,
    SolicitudCancelacion = 18,
    BuzonPidioFirmar = 19,
    AmortizacionInfonavit = 20,
    IngresosNominalesNoCoinciden = 21,
    ActualizacionDisponible = 22,
    ValidacionesCfdi = 23,
    ComunicadoBuzon = 24,
    AlmacenDocumentos = 25,
    CorreoSinConfigurar = 26,
    ServicioActualizadorDetenido = 27,
    CertificadoHttpsPorVencer = 28,
    TareaCertificadosSinReportar = 29,
    BaseContableConProblema = 30,
    IepsMalCalculado = 31,
    NominaConAlertas = 32
}

public enum TipoSolicitud
{
    Emitidas = 0,
    Recibidas = 1
}

public enum TipoSolicitudCertificado
{
    Aplicar = 1,
    Quitar = 2
}

/// <summary>Tipo de tercero en la DIOT</summary>
public enum TipoTerceroDiot
{
    /// <summary>
    /// Not consecutive: 4, 5 and 15. A loop or range check over 0..n would miss them.
    /// </summary>
    Nacional = 4,
    Extranjero = 5,
    Global = 15
}

/// <summary>Qué se hace con una nota de crédito sobre un PPD</summary>
public enum TratamientoNotaPpd
{
    Considerar = 0,
    NoConsiderar = 1,
    SoloParteCobrada = 2
}
