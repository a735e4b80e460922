namespace DescargaXML.Core.Almacen {
    /// <summary>
    /// DTO para que el cliente muestre el progreso de la migración de XML.
    /// </summary>
    public sealed record ResumenMigracion(int XmlMigrados, int Fallidos, bool Terminada, int Vueltas = 0);
}
