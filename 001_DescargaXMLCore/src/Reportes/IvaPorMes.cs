namespace DescargaXML.Core.Reportes;

/// <summary>
/// Resultado del cálculo de IVA mensual: el lado trasladado (CFDIs de ingreso) y el lado
/// acreditable (CFDIs de egreso), con la Diferencia que se declara en el <c>407</c>. Se
/// calcula en <c>SeleccionarIvaMesUseCase</c> y se consume desde el detalle, el PDF y el
/// conjunto cerrando la decisión de "qué CFDIs van al IVA" en una sola regla
/// (<see cref="SeleccionIva"/>).
/// </summary>
/// <param name="Trasladado">Lado ingreso (trasladado): base y trasladado de los CFDIs de ingreso.</param>
/// <param name="Acreditable">Lado egreso (acreditable): base y trasladado de los CFDIs de egreso.</param>
/// <param name="SinTipoCambio">
/// Cuántos CFDIs del cálculo no tuvieron tipo de cambio al seleccionarlos; da igual rama,
/// porque ambas lo consumen para convertir su base de USD a MXN en el cálculo. Aquí solo se
/// lleva la información: quien presenta avisa y sigue, porque el IVA no convertido es dato
/// del periodo aunque bloquearía la presentación.
/// </param>
/// <param name="ImportacionAcreditable">
/// IVA importación pagado por revisión en el periodo, que el <c>407</c> reconoce como un
/// acreditamiento más. Entra restando en <see cref="Diferencia"/> (hoja de cálculo,
/// 2026-10); aquí solo se lleva el monto, el CLC manual no aporta renglones por CFDI.
/// Tiene valor por defecto cero para que el cálculo sin CLC (y sus pruebas) no lo mencionen.
/// </param>
public sealed record IvaPorMes(int EmpresaId, string EmpresaRfc, int Anio, int Mes,
    LadoIva Trasladado, LadoIva Acreditable, int SinTipoCambio, decimal ImportacionAcreditable = 0)
{
    /// <summary>IVA a favor (si es negativo) o a cargo (si es positivo) del periodo.</summary>
    public decimal Diferencia => Trasladado.IvaNeto - Acreditable.IvaNeto - ImportacionAcreditable;
};
