/*
 * Bundles a Graph site with a user and the SharePointManager that serves it. spSite builds a new
 * nsoftware SharePointSite from the site's id, display name and web URL on each call.
 */
using Dorletia.OnedriveModule.Managers;
using Microsoft.Graph.Models;
using nsoftware.CloudStorage;

namespace Dorletia.OnedriveModule.Model
{
    public class SharePointTriplet
    {
        internal string sectionFilePath;
        public SharePointTriplet(Site graphSite, User user, SharePointManager sp)
        {
            site = graphSite;
            this.user = user;
            this.sp = sp;
        }

        public Site site { get; set; }

        public SharePointSite spSite()
        {
            return new SharePointSite()
            {
                Id = site.Id,
                Name = site.DisplayName,
                URL = site.WebUrl,
            };
        }

        public User user { get; set; }

        public SharePointManager sp { get; set; }
    }
}
