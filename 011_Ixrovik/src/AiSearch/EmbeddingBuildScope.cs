using System;
using Ixrovik.DependencyInjection;

namespace Ixrovik.AiSearch
{
    /// <summary>
    /// Enters an embedding item build scope without making item content depend on the optional AI
    /// queue. The service is resolved when the scope begins, not from content constructors.
    /// </summary>
    internal static class EmbeddingBuildScope
    {
        public static IDisposable Begin()
        {
            IEmbeddingBuildScope scope = null;
            // A missing service provider, an unregistered service or a resolution failure all lead
            // to the no-op scope. Because of this, starting a build never throws here.
            try
            {
                scope = ServiceLocator.ServiceProvider?.GetService(typeof(IEmbeddingBuildScope)) as IEmbeddingBuildScope;
            }
            catch (Exception)
            {
                scope = null;
            }

            // Callers can always dispose the result. When no service is available, they get one
            // shared instance whose Dispose does nothing.
            return scope?.Begin() ?? NoScope.Instance;
        }

        private sealed class NoScope : IDisposable
        {
            public static readonly NoScope Instance = new NoScope();

            public void Dispose()
            {
            }
        }
    }
}
