using System.Web;
using System.Web.Mvc;
using Ixrovik.Reviews;

namespace Ixrovik
{
    public class PreviewEnabledBaseController : BaseController
    {
        private readonly IPreviewProvider _previewProvider;

        public PreviewEnabledBaseController(IPreviewProvider previewProvider)
        {
            _previewProvider = previewProvider;
        }

        /// <summary>
        /// Falls back to the signed-in user name when there is no preview context, user or email.
        /// </summary>
        protected string GetUserId()
        {
            var ctx = _previewProvider.GetContext();
            return ctx?.User?.Email ?? AmbientUser.UserName;
        }

        /// <summary>
        /// Uses the same signed-in user name fallback as GetUserId, so both can return the same
        /// value.
        /// </summary>
        protected string GetUserDisplayName()
        {
            var ctx = _previewProvider.GetContext();
            return ctx?.User?.DisplayName ?? AmbientUser.UserName;
        }
    }
}
