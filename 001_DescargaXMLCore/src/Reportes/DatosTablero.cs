namespace DescargaXML.Core.Reportes;

/// <summary>Todos los números del tablero de control listos para pintar / enviar al cliente.</summary>
public sealed record DatosTablero(
    int Anio, int? Mes, DateTime Inicio, DateTime Fin,
    IReadOnlyList<int> AniosDisponibles,
    CajasSentido Emitidos, CajasSentido Recibidos,
    IReadOnlyList<NetoMes> Netos, IReadOnlyList<IvaMes> Iva,
    TopContrapartes Clientes, TopContrapartes Proveedores,
    int SinTipoCambio,
    // true = se muestran y se exportan los importes con impuestos (Total); false = sin impuestos (SubTotal).
    bool ConImpuestos = true);
