namespace DescargaXML.Certificados.Logica;

/// <summary>
/// Códigos de salida con la misma semántica que los de <c>instalar</c> y
/// <c>actualizar</c>, para que el .bat los ramifique igual:
/// 0 correcto, 1 error de configuración, 2 argumentos, 3 cualquier otra cosa.
/// </summary>
public static class CodigosSalida
{
    /// <summary>
    /// The .bat branches on these exact numbers, so renumbering any of them breaks its checks.
    /// </summary>
    public const int Ok = 0;
    public const int Configuracion = 1;
    public const int Argumentos = 2;
    public const int Inesperado = 3;
}
