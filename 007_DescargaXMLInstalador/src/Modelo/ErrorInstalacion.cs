namespace DescargaXML.Instalador.Modelo;

/// <summary>Algo salió mal: se le muestra al usuario y el instalador termina.</summary>
public sealed class ErrorInstalacion(string mensaje) : Exception(mensaje);
