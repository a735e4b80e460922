using System.Globalization;
using System.Linq;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Impuestos.Diot
{
    /// <summary>
    /// Textos de la pestaña DIOT: motivos por los que una operación sale del archivo,
    /// proveedores, reparto de importaciones y avisos.
    /// </summary>
    public static class TextosDiot
    {
        /// <summary>Las importaciones se consolidan por proveedor en la DIOT.</summary>
        public const string NombreProveedorImportacion = "Proveedor de importaciones";

        /// <summary>Bandera MesAbierto del servicio: la determinación está abierta.</summary>
        public const string MesAbierto = "El mes está abierto: lo que ves es una vista previa. Cierra la determinación para bajar el archivo de la DIOT.";

        /// <summary>Bandera Cuadra del servicio: la DIOT diverge de la determinación.</summary>
        public const string NoCuadra = "La DIOT no cuadra con la determinación del mes. No bajes el archivo y avisa a soporte de Control Agent.";

        /// <summary>Sin CONTPAQi ligado la DIOT sale sin códigos de proveedor.</summary>
        public const string SinBaseContable = "La empresa no tiene una base de CONTPAQi Contabilidad ligada: la DIOT sale sin códigos de proveedor.";

        /// <summary>Motivo del servicio: devoluciones superan lo pagado.</summary>
        public const string MotivoDevoluciones = "las devoluciones superan lo pagado en el mes";

        /// <summary>Motivo del servicio: importe negativo.</summary>
        public const string MotivoNegativo = "queda un importe negativo en el mes";

        /// <summary>Motivo del servicio: tasa distinta de 16/8/0.</summary>
        public const string MotivoTasaOtra = "IVA a una tasa distinta de 16, 8 y 0 % (sin columna en la DIOT)";

        /// <summary>Motivo del servicio: importe menor a un peso.</summary>
        public const string MotivoMenorAUnPeso = "los importes del mes son menores a un peso";

        /// <summary>Tipo de tercero con el vocabulario que el contador lee en la tarjeta.</summary>
        public static string TipoTercero(TipoTerceroDiot t) => t switch
        {
            TipoTerceroDiot.Extranjero => "Proveedor extranjero",
            TipoTerceroDiot.Global => "Proveedor global",
            _ => "Proveedor nacional",
        };

        /// <summary>Región fronteriza de la tasa 8 ("Sin responder" si falta).</summary>
        public static string Region(RegionTasa8? r) => r switch
        {
            RegionTasa8.Norte => "Región fronteriza norte",
            RegionTasa8.Sur => "Región fronteriza sur",
            _ => "Sin responder",
        };

        /// <summary>Faltan datos del proveedor de importaciones.</summary>
        public static string ProveedorImportacionIncompleto =>
            "Faltan el número de identificación fiscal, el nombre o el país del proveedor de " +
            "importaciones; captúralos en la tarjeta Proveedor de importaciones.";

        /// <summary>Al proveedor le falta responder si la tasa 8 es norte o sur.</summary>
        public static string SinRegion8(string rfc) =>
            $"{rfc} tiene operaciones al 8 %: indica si es región fronteriza norte o sur.";

        /// <summary>Proveedor extranjero con datos incompletos.</summary>
        public static string ExtranjeroIncompleto(string rfc) =>
            $"{rfc} es proveedor extranjero: captura su número de identificación fiscal, nombre " +
            "y país (y la jurisdicción si el país es \"Otro\").";

        /// <summary>Tipos de operación sin revisión.</summary>
        public static string SinRevisar(int n) =>
            $"{n} tipo(s) de operación salieron de la deducción automática y nadie los ha revisado.";

        /// <summary>Facturas excluidas de la determinación.</summary>
        public static string Excluidos(int n) =>
            $"{n} factura(s) que no consideraste en la determinación van como IVA no acreditable " +
            "(no cumple requisitos).";

        /// <summary>Notas de crédito fuera de la determinación del mes.</summary>
        public static string NotasExcluidas(int n) =>
            $"{n} nota(s) de crédito que no consideraste en la determinación no van en la DIOT.";

        /// <summary>Una línea y por qué salió de la DIOT.</summary>
        public static string Fuera(FueraDiot f) =>
            $"{f.Rfc}: {f.Motivo}. No va en el archivo; captúralo a mano si corresponde.";

        /// <summary>CFDI sin tipo de cambio (excluidos de los cálculos con aviso).</summary>
        public static string SinTipoCambio(int n) =>
            $"{n} CFDI sin tipo de cambio no están en la determinación ni en la DIOT.";

        /// <summary>Formato de un RFC inválido (el SAT lo rechaza).</summary>
        public static string RfcInvalido(string rfc) =>
            $"El RFC {rfc} no tiene un formato válido; el SAT lo rechazará.";

        /// <summary>
        /// Formats with the fixed "es-MX" culture, so the text does not depend on the server's
        /// current culture. It rounds to two decimals, with a comma for thousands and a period for
        /// decimals: 1234.5 becomes "$1,234.50". A negative value keeps its sign after the symbol,
        /// as "$-1,234.50". RepartoExcedeSaldo and RemanenteImportacion show their amounts through
        /// this method.
        /// </summary>
        static string Dinero(decimal v) => "$" + v.ToString("N2", CultureInfo.GetCultureInfo("es-MX"));

        /// <summary>El reparto asignó más IVA de importación del que tiene el mes.</summary>
        public static string RepartoExcedeSaldo(decimal asignado, decimal saldo) =>
            $"Repartiste {Dinero(asignado)} de IVA de importación y el mes solo tiene {Dinero(saldo)}; " +
            "ajusta el reparto en la pestaña IVA Importación.";

        /// <summary>Un proveedor capturado en el reparto ya no existe en CONTPAQi.</summary>
        public static string ProveedorRepartoNoExiste(string codigo) =>
            $"El proveedor {codigo} del reparto de importación ya no está en CONTPAQi o está dado " +
            "de baja; corrígelo en CONTPAQi o quítalo del reparto.";

        /// <summary>El reparto usa proveedores pero la DIOT salió sin leer CONTPAQi.</summary>
        public static string RepartoSinLecturaContable(string codigo, EstadoContableDiot estado) =>
            estado == EstadoContableDiot.SinBase
                ? $"La empresa no tiene base de CONTPAQi ligada; el reparto de importación necesita " +
                  $"los datos del proveedor {codigo}."
                : $"No se pudo leer CONTPAQi; el reparto de importación necesita los datos del " +
                  $"proveedor {codigo}. Intenta más tarde.";

        /// <summary>Nombre del proveedor del reparto cuando no se conoce.</summary>
        public static string ProveedorRepartoSinNombre(string codigo) => $"Proveedor {codigo}";

        /// <summary>Texto del proveedor del reparto cuando no está en CONTPAQi.</summary>
        public static string ProveedorRepartoSinDatos(string codigo) =>
            $"Proveedor {codigo} (no está en CONTPAQi)";

        /// <summary>El proveedor del reparto existe sin los datos que exige el SAT.</summary>
        public static string ProveedorRepartoIncompleto(string codigo) =>
            $"Al proveedor {codigo} le falta en CONTPAQi el número de identificación fiscal, el nombre " +
            "o un país del catálogo del SAT.";

        /// <summary>El IVA de importación que el reparto no usa, donde se queda.</summary>
        public static string RemanenteImportacion(decimal resto) =>
            $"Quedan {Dinero(resto)} de IVA de importación sin repartir; van al proveedor de " +
            "importaciones.";

        /// <summary>Proveedores de la DIOT sin código en CONTPAQi.</summary>
        public static string SinCodigoContable(System.Collections.Generic.IReadOnlyList<string> rfcs) =>
            $"Registra en CONTPAQi a {rfcs.Count} proveedor(es) de la DIOT: " +
            string.Join(", ", rfcs.Take(10)) + (rfcs.Count > 10 ? $" y {rfcs.Count - 10} más." : ".");

        /// <summary>CONTPAQi no se pudo leer.</summary>
        public static string ErrorContabilidad(string error) =>
            $"No se pudo leer CONTPAQi ({error}); la DIOT sale sin códigos de proveedor.";
    }
}
