namespace DescargaXML.Core.Acceso;

/// <summary>Usuario para un combo (Id + nombre visible).</summary>
public sealed record OpcionUsuario(int Id, string Nombre);
