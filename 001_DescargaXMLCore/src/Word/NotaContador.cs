namespace DescargaXML.Core.Word;

/// <summary>Aclaración del contador y, si aplica, la cifra o cuenta a la que se refiere.</summary>
public sealed record NotaContador(string Texto, string? Referencia);
