using System;
using System.Collections.Generic;

namespace DescargaXML.Core.Mcp;

/// <summary>
/// Proyección de la pregunta "¿tenemos anticipos entre <c>desde</c> y <c>hasta</c>?", partida
/// por dirección: <see cref="Clientes"/> (anticipos RECIBIDOS de clientes) y
/// <see cref="Proveedores"/> (anticipos ENTREGADOS a proveedores).
/// </summary>
/// <param name="EmpresaId">Empresa consultada.</param>
/// <param name="Rfc">RFC de la empresa.</param>
/// <param name="Desde">Inicio del rango (inclusivo).</param>
/// <param name="Hasta">Fin del rango (inclusivo).</param>
/// <param name="Criterios">
/// Cómo se contó: fecha aplicada, qué es un anticipo, ventana usada y por qué topó o no.
/// </param>
/// <param name="Avisos">Condiciones de permiso/coherencia que acotan la respuesta.</param>
/// <param name="Clientes">Anticipos recibidos de clientes.</param>
/// <param name="Proveedores">Anticipos entregados a proveedores.</param>
/// <remarks>
/// <para>
/// Un anticipo recibido es un abono registrado a la cuenta de un cliente antes de factura
/// (<c>Abonocxc</c>: <c>MontoNota &gt; 0</c>, sin <c>FolioFac</c> ni <c>IdFactura</c>);
/// simétricamente para un anticipo entregado a proveedor. Cada sección lleva sus totales por
/// moneda, sin mezclar pesos con dólares.
/// </para>
/// <para>
/// Cada sección tiene su propio <see cref="RenglonesMcp{T}"/> porque el tope de filas se
/// aplica por lado (cliente y proveedor): recortar clientes no debería recortar proveedores.
/// </para>
/// </remarks>
public sealed record AnticiposMcp(
    int EmpresaId,
    string Rfc,
    DateOnly Desde,
    DateOnly Hasta,
    IReadOnlyList<string> Criterios,
    IReadOnlyList<string> Avisos,
    SeccionAnticiposMcp Clientes,
    SeccionAnticiposMcp Proveedores);
