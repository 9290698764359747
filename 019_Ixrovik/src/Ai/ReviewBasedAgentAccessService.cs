/*
 * Implements IAgentAccessService by passing every filter request, with its optional page item,
 * unchanged to ReviewAccessService, which decides which item descriptors are authorised.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixrovik.Operations;
using Ixrovik.Reviews;

namespace Ixrovik.Ai
{
    public class ReviewBasedAgentAccessService : IAgentAccessService
    {
        private readonly ReviewAccessService _reviewAccessService;

        public ReviewBasedAgentAccessService(ReviewAccessService reviewAccessService)
        {
            // A missing ReviewAccessService fails at construction rather than at the first filter
            // call.
            _reviewAccessService = reviewAccessService ?? throw new ArgumentNullException(nameof(reviewAccessService));
        }

        public async Task<List<ItemDescriptor>> FilterAuthorizedItems(IEnumerable<ItemDescriptor> descriptors, ItemDescriptor pageItem = null)
        {
            return await _reviewAccessService.FilterAuthorizedItems(descriptors, pageItem);
        }
    }
}
