// Stand-in: part of the replacement for ARSoftware.Cfdi.DescargaMasiva (not served here). The request and
// result models of the SAT mass-download web services, with only the members parts 003 and 011 use.
using System.Net;

namespace ARSoftware.Cfdi.DescargaMasiva.Enumerations
{
    /// <summary>Estado de una solicitud de descarga (atributo EstadoSolicitud de la verificación).</summary>
    public sealed class EstadoSolicitud
    {
        public static readonly EstadoSolicitud Aceptada = new(1, "Aceptada");
        public static readonly EstadoSolicitud EnProceso = new(2, "EnProceso");
        public static readonly EstadoSolicitud Terminada = new(3, "Terminada");

        private EstadoSolicitud(int value, string name) => (Value, Name) = (value, name);

        public int Value { get; }
        public string Name { get; }
    }

    /// <summary>Tipo de solicitud: el nombre es el texto del atributo TipoSolicitud.</summary>
    public sealed class TipoSolicitud
    {
        public static readonly TipoSolicitud Cfdi = new("CFDI");
        public static readonly TipoSolicitud Metadata = new("Metadata");

        private TipoSolicitud(string name) => Name = name;

        public string Name { get; }
    }
}

namespace ARSoftware.Cfdi.DescargaMasiva.Models
{
    using ARSoftware.Cfdi.DescargaMasiva.Enumerations;

    /// <summary>Token WRAP que devuelve la autenticación y acompaña a las demás llamadas.</summary>
    public sealed class AccessToken
    {
        private AccessToken(string value) => Value = value;

        public string Value { get; }
        public bool IsValid => !string.IsNullOrEmpty(Value);

        public static AccessToken CreateEmpty() => new("");
        public static AccessToken CreateInstance(string value) => new(value);
    }

    public sealed record SoapRequestResult(HttpStatusCode HttpStatusCode, string ResponseContent);

    /// <summary>La autenticación firma una marca de tiempo válida cinco minutos.</summary>
    public sealed class AutenticacionRequest
    {
        private AutenticacionRequest(DateTime creado) => (Creado, Expira) = (creado, creado.AddMinutes(5));

        public DateTime Creado { get; }
        public DateTime Expira { get; }

        public static AutenticacionRequest CreateInstance() => new(DateTime.UtcNow);
    }

    public sealed record AutenticacionResult(AccessToken AccessToken, string FaultCode, string FaultString);

    public sealed class SolicitudRequest
    {
        public DateTime FechaInicial { get; private init; }
        public DateTime FechaFinal { get; private init; }
        public TipoSolicitud? TipoSolicitud { get; private init; }
        public string? RfcEmisor { get; private init; }
        public IReadOnlyList<string> RfcReceptores { get; private init; } = [];
        public string RfcSolicitante { get; private init; } = "";
        public string? Uuid { get; private init; }
        public AccessToken AccessToken { get; private init; } = AccessToken.CreateEmpty();

        public static SolicitudRequest CreateInstance(DateTime fechaInicial, DateTime fechaFinal, TipoSolicitud tipoSolicitud,
            string rfcEmisor, IEnumerable<string> rfcReceptores, string rfcSolicitante, AccessToken accessToken) => new()
        {
            FechaInicial = fechaInicial,
            FechaFinal = fechaFinal,
            TipoSolicitud = tipoSolicitud,
            RfcEmisor = rfcEmisor,
            RfcReceptores = rfcReceptores.ToList(),
            RfcSolicitante = rfcSolicitante,
            AccessToken = accessToken,
        };

        public static SolicitudRequest CreateInstance(string uuid, string rfcSolicitante, AccessToken accessToken) =>
            new() { Uuid = uuid, RfcSolicitante = rfcSolicitante, AccessToken = accessToken };
    }

    public sealed record SolicitudResult(string RequestId, string RequestStatusCode, string RequestStatusMessage,
        HttpStatusCode HttpStatusCode, string ResponseContent)
    {
        public static SolicitudResult CreateInstance(string requestId, string requestStatusCode, string requestStatusMessage,
            HttpStatusCode httpStatusCode, string responseContent) =>
            new(requestId, requestStatusCode, requestStatusMessage, httpStatusCode, responseContent);
    }

    public sealed record VerificacionRequest(string IdSolicitud, string RfcSolicitante, AccessToken AccessToken)
    {
        public static VerificacionRequest CreateInstance(string idSolicitud, string rfcSolicitante, AccessToken accessToken) =>
            new(idSolicitud, rfcSolicitante, accessToken);
    }

    public sealed record VerificacionResult(string DownloadRequestStatusNumber, string DownloadRequestStatusCode,
        string RequestStatusCode, string RequestStatusMessage, IReadOnlyList<string> PackageIds);

    public sealed record DescargaRequest(string IdPaquete, string RfcSolicitante, AccessToken AccessToken)
    {
        public static DescargaRequest CreateInstace(string idPaquete, string rfcSolicitante, AccessToken accessToken) =>
            new(idPaquete, rfcSolicitante, accessToken);
    }

    public sealed record DescargaResult(string Package, string RequestStatusCode, string RequestStatusMessage);
}
