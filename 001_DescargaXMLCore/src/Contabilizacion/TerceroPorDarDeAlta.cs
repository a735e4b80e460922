using System.Collections.Generic;

namespace DescargaXML.Core.Contabilizacion;

/// <summary>Un tercero listo para dar de alta en el auxiliar.</summary>
public sealed record TerceroPorDarDeAlta(
    string Rfc,
    PapelAltaTercero Papel,
    string Paso,
    string UuidReferencia,
    string Nombre,
    string Moneda,
    string CuentaLigada,
    SubcuentaPropuesta Subcuenta,
    string CodigoPersona,
    DatosPadronProveedor PadronProveedor,
    DatosPadronCliente PadronCliente,
    IReadOnlyList<string> Faltantes);

/// <summary>Una fila de cuenta lista para escribir.</summary>
public sealed record RenglonAltaCuenta(
    string Rfc,
    PapelAltaTercero Papel,
    string Codigo,
    string? CodigoSuperior,
    string? Nombre,
    bool CuentaNueva);

/// <summary>Un renglón que no se pudo resolver, con su motivo.</summary>
public sealed record RechazoAlta(
    string Rfc,
    PapelAltaTercero Papel,
    string Motivo);

/// <summary>Página de la cola de altas por hacer.</summary>
public sealed record PaginaAltasPorHacer(
    int Total,
    IReadOnlyList<TerceroPorDarDeAlta> Terceros,
    IReadOnlyList<CandidataCuentaSuperior> MenuProveedores,
    IReadOnlyList<CandidataCuentaSuperior> MenuClientes,
    IReadOnlyList<string> Avisos);
