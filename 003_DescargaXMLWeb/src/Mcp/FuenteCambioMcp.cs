/*
 * Adapts any function that returns a change token into an options change-token source, optionally
 * tied to one named options instance.
 */
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;

namespace DescargaXML.Web.Mcp;

public sealed class FuenteCambioMcp<T>(Func<IChangeToken> token, string? nombre = null) : IOptionsChangeTokenSource<T>
{
    private readonly Func<IChangeToken> _token = token;

    public string? Name { get; } = nombre;

    public IChangeToken GetChangeToken() => _token();
}
