/*
 * Asynchronously returns the item descriptors judged authorized, with an optional page item as
 * context.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixrovik.Ai;

public interface IAgentAccessService
{
    Task<List<Ixrovik.Operations.ItemDescriptor>> FilterAuthorizedItems(IEnumerable<Ixrovik.Operations.ItemDescriptor> descriptors, Ixrovik.Operations.ItemDescriptor pageItem = null);
}
