namespace DescargaXML.Core.Contabilizacion;

using DescargaXML.Core.Dominio;

/// <summary>
/// Resuelve la forma de la póliza: PPD se provisiona siempre; un PUE sigue a la política
/// de contabilización o, según el historial, al CFDI anterior y, si no tiene precedente, pregunta.
/// </summary>
public static class FormaContabilizacion
{
    public const string MotivoSinPrecedente =
        "no hay pólizas anteriores de esta contraparte; indica si se provisiona o se registra directo con el pago";

    public static ResultadoForma Resolver(
        string? metodoPago,
        PoliticaContabilizacion politica,
        PrecedenteCfdi? precedente,
        FormaPoliza? pedida)
    {
        // A requested form overrides payment method, policy and history, so even a PPD can go as
        // direct payment if asked.
        if (pedida is { } explicita)
            return Decidir(explicita);

        // PPD y lo desconocido se provisionan (el "ante la duda" de la regla).
        if (metodoPago?.Trim().ToUpperInvariant() != "PUE")
            return Decidir(FormaPoliza.Provision);

        // Only PUE gets here. ProvisionarTodo yields ProvisionYPago, not plain Provision. Any
        // other policy value defers to the counterparty's history.
        return politica switch
        {
            PoliticaContabilizacion.ProvisionarTodo => Decidir(FormaPoliza.ProvisionYPago),
            PoliticaContabilizacion.PueConPagoDirecto => Decidir(FormaPoliza.PagoDirecto),
            _ => ResolverSegunHistorial(precedente),
        };
    }

    /// <summary>
    /// Resuelve la forma de un CFDI descargado: el pedimento va directo sin preguntar, y un
    /// egreso sin forma pedida se provisiona, sin distinguir clientes de proveedores.
    /// </summary>
    internal static ResultadoForma ResolverParaCfdi(
        CfdiDescargado cfdi,
        FormaPoliza? pedida,
        PoliticaContabilizacion politica,
        PrecedenteCfdi? precedente)
    {
        // Checked before the requested form, so a pedimento is always direct payment even when
        // another form was asked for.
        if (cfdi.EsPedimento)
            return Decidir(FormaPoliza.PagoDirecto);

        // An unrequested egreso is provisioned before payment method, policy or history are looked
        // at.
        if (ArmadoComun.Tipo(cfdi) == "E" && pedida is null)
            return Decidir(FormaPoliza.Provision);

        return Resolver(cfdi.MetodoPago, politica, precedente, pedida);
    }

    private static ResultadoForma ResolverSegunHistorial(PrecedenteCfdi? precedente)
    {
        // A precedent without Origen counts as none. Forma stays null and the Faltante tells the
        // caller to ask the user.
        if (precedente?.Origen is null)
            return new(Forma: null, Faltante: new FaltanteContabilizacion("forma de contabilizar", MotivoSinPrecedente));

        // El CFDI anterior de la misma contraparte decide: con banco, el PUE actual se registra
        // directo con el pago; sin banco, se provisiona.
        return Decidir(precedente.TieneBanco ? FormaPoliza.PagoDirecto : FormaPoliza.Provision);
    }

    private static ResultadoForma Decidir(FormaPoliza forma) => new(forma, Faltante: null);
}
