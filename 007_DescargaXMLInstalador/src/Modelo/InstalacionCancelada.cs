namespace DescargaXML.Instalador.Modelo;

/// <summary>
/// El usuario se dio por vencido a propósito (canceló o agotó los intentos): se le
/// muestra al usuario y el instalador termina sin mensajes de "ERROR", porque
/// no lo fue.
/// </summary>
public sealed class InstalacionCancelada(string mensaje) : Exception(mensaje);
