/*
 * Implements IAgentAccessService by handing item filtering straight to ReviewAccessService, so the
 * agent gets only the items that service authorises, optionally in light of a page item.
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

        /// <summary>
        /// Throws ArgumentNullException when no review access service is supplied.
        /// </summary>
        public ReviewBasedAgentAccessService(ReviewAccessService reviewAccessService)
        {
            _reviewAccessService = reviewAccessService ?? throw new ArgumentNullException(nameof(reviewAccessService));
        }

        public async Task<List<ItemDescriptor>> FilterAuthorizedItems(IEnumerable<ItemDescriptor> descriptors, ItemDescriptor pageItem = null)
        {
            return await _reviewAccessService.FilterAuthorizedItems(descriptors, pageItem);
        }
    }
}
