/*
 * Declares an internal read gateway whose only member probes with a read probe context.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Ixrovik.Contentful.Cma;

internal interface IContentfulCmaReadGateway
{
    Task ProbeAsync(CmaReadProbeContext context, CancellationToken cancellationToken = default);
}
