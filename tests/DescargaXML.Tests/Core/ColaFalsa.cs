using Hangfire;
using Hangfire.Common;
using Hangfire.States;

namespace DescargaXML.Tests.Core;

/// <summary>Cola de Hangfire que solo anota lo que se le pide, o falla si se le indica.</summary>
internal sealed class ColaFalsa : IBackgroundJobClient
{
    public readonly List<Job> Trabajos = [];
    public bool Falla;

    public string Create(Job job, IState state)
    {
        if (Falla) throw new InvalidOperationException("Cola caída.");
        Trabajos.Add(job);
        return Trabajos.Count.ToString();
    }

    public bool ChangeState(string jobId, IState state, string expectedState) => true;
}
