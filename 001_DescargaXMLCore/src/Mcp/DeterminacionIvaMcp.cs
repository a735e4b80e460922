using System.Collections.Generic;

namespace DescargaXML.Core.Mcp;

/// <summary>
/// La declaracion provisional de IVA de un mes.
/// </summary>
/// <param name="EmpresaId">Empresa consultada.</param>
/// <param name="Anio">Ejercicio del periodo.</param>
/// <param name="Mes">Mes (1-12) del periodo.</param>
/// <param name="Periodo">Identificador del periodo.</param>
/// <param name="SinResultado">El mes no tiene determinacion calculada.</param>
/// <param name="Cerrado">El periodo ya esta cerrado.</param>
/// <param name="Version">Numero de la version, si la hay.</param>
/// <param name="Metodo">Metodo con el que se hizo la determinacion.</param>
/// <param name="Factor">Factor de proporcion aplicado.</param>
/// <param name="TrasladadoTasa16">IVA trasladado a la tasa general.</param>
/// <param name="TrasladadoTasa8">IVA trasladado a la tasa fronteriza.</param>
/// <param name="TrasladadoOtrasTasas">IVA trasladado a otras tasas.</param>
/// <param name="Trasladado">Total del IVA trasladado en el periodo.</param>
/// <param name="RetenidoAlContribuyente">El IVA que le retuvieron al contribuyente.</param>
/// <param name="Acreditable">IVA acreditable.</param>
/// <param name="AcreditableDirecto">Parte del IVA acreditable que se acredita de forma directa.</param>
/// <param name="AcreditablePorProporcion">Parte del IVA acreditable que se acredita por proporcion.</param>
/// <param name="AcreditableImportacion">IVA acreditable de importaciones.</param>
/// <param name="DiferidoQueLlega">IVA diferido de meses anteriores que se acredita en este mes.</param>
/// <param name="DiferidoQueSale">IVA de este mes que se difiere a meses siguientes.</param>
/// <param name="AcreditableTotal">Total del IVA acreditable.</param>
/// <param name="NoAcreditable">IVA que no se acredita.</param>
/// <param name="AntesDeSaldo">Determinacion antes de aplicar el saldo a favor de meses anteriores.</param>
/// <param name="SaldoAFavorDisponible">Saldo a favor de declaraciones anteriores que queda disponible.</param>
/// <param name="SaldoAFavorAplicado">Monto aplicado de ese saldo en este mes.</param>
/// <param name="Resultado">El impuesto a cargo o el saldo a favor, segun el signo.</param>
/// <param name="Sentido">Sentido del resultado.</param>
/// <param name="SaldoRemanente">Lo que del saldo a favor sigue disponible para los meses siguientes.</param>
/// <param name="Excluidos">Lo que quedo fuera de la determinacion.</param>
/// <param name="Criterios">Criterios aplicados en la determinacion.</param>
/// <param name="Avisos">Avisos del periodo.</param>
/// <param name="Renglones">Desglose de la determinacion por renglon.</param>
public sealed record DeterminacionIvaMcp(
    int EmpresaId,
    int Anio,
    int Mes,
    string Periodo,
    bool SinResultado,
    bool Cerrado,
    int? Version,
    string Metodo,
    decimal Factor,
    decimal TrasladadoTasa16,
    decimal TrasladadoTasa8,
    decimal TrasladadoOtrasTasas,
    decimal Trasladado,
    decimal RetenidoAlContribuyente,
    decimal Acreditable,
    decimal AcreditableDirecto,
    decimal AcreditablePorProporcion,
    decimal AcreditableImportacion,
    decimal DiferidoQueLlega,
    decimal DiferidoQueSale,
    decimal AcreditableTotal,
    decimal NoAcreditable,
    decimal AntesDeSaldo,
    decimal SaldoAFavorDisponible,
    decimal SaldoAFavorAplicado,
    decimal Resultado,
    string Sentido,
    decimal SaldoRemanente,
    ExcluidosDeterminacionMcp Excluidos,
    IReadOnlyList<string> Criterios,
    IReadOnlyList<string> Avisos,
    RenglonesMcp<RenglonDeterminacionMcp> Renglones);
