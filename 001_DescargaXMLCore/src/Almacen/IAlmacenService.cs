using System;
using System.Collections.Generic;

namespace DescargaXML.Core.Almacen
{
    /// <summary>
    /// Un mes con XML por recuperar desde el NAS. <c>Cfdi</c> cuenta los XML de
    /// CFDI y <c>Retenciones</c> los de retenciones (se muestran aparte en la
    /// confirmación previa a la recuperación).
    /// </summary>
    public sealed record MesXmlPorRecuperar(
        string Mes,
        int Cfdi,
        int Retenciones);

    /// <summary>
    /// Una empresa con XML por recuperar y el desglose por mes que leerá del
    /// NAS. La colaboración no se incluye: sus XML están en la base y no
    /// necesita relleno.
    /// </summary>
    public sealed record EmpresaXmlPorRecuperar(
        string Rfc,
        string RazonSocial,
        IReadOnlyList<MesXmlPorRecuperar> Meses,
        int MesesMas);

    /// <summary>
    /// Motivo (excepción) por el que el procesamiento del acervo descartó una
    /// cantidad de XML de un mes sin considerarlos CFDI ni retenciones
    /// (<c>VaciadoCfdi.XmlsNoProcesados</c>). Tipicamente "CFDI inválido".
    /// </summary>
    public sealed record MotivoFallaVaciado(
        string Motivo,
        int Cantidad);

    /// <summary>
    /// Un mes con XML CFDI conservados localmente tras la depuración del
    /// acervo (<c>VaciadoMes.CfdiProcesados</c>, o <c>ConFolio -
    /// FoliosDuplicados</c> en los meses anteriores al cambio), y los motivos
    /// (excepciones) por los que se descartaron más. Meses previos al cambio
    /// pueden no tener motivos o tenerlos incompletos: no se reconstruyen.
    /// </summary>
    public sealed record MesXmlConservado(
        string Mes,
        int Cantidad,
        IReadOnlyList<MotivoFallaVaciado> Motivos);

    /// <summary>
    /// Una empresa con XML conservados localmente tras la depuración del
    /// acervo y el desglose por mes. La vista dirigida a auditores del
    /// almacén. La colaboración no se incluye: nunca pierde sus XML.
    /// </summary>
    public sealed record EmpresaXmlConservado(
        string Rfc,
        string RazonSocial,
        IReadOnlyList<MesXmlConservado> Meses,
        int MesesMas);

    /// <summary>
    /// Una empresa con saldo pendiente del relleno de PDFs desde el NAS, tal
    /// como lo guarda el inventario (<c>EmpresaPdfFaltante</c>). RevisadoUtc
    /// es cuando se calculó ese saldo; puede ser de días antes.
    /// </summary>
    public sealed record FaltantePdfEmpresa(
        int EmpresaId,
        string Rfc,
        string RazonSocial,
        int Faltantes,
        DateTime RevisadoUtc);
}
