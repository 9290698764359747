/*
 * Declares filtering item descriptors down to the authorized ones, optionally against a page item.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixrovik.Operations;

namespace Ixrovik.Ai;

public interface IAgentAccessService
{
    Task<List<ItemDescriptor>> FilterAuthorizedItems(IEnumerable<ItemDescriptor> descriptors, ItemDescriptor? pageItem = null);
}
