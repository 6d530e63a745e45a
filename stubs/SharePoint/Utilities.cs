// Stand-in for SharePoint Server: SPUtility, SPContext and the page classes the parts use.
// Not SharePoint's own code.
using System;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.Utilities
{
    public static class SPUtility
    {
        /// <summary>The path below the farm's hive folder (the "14" folder of a real farm).</summary>
        public static string GetGenericSetupPath(string strSubdir)
        {
            return Path.Combine(FarmStore.Current.Hive, strSubdir.Replace('\\', Path.DirectorySeparatorChar));
        }

        /// <summary>Answers the request with SharePoint's access-denied status, 403.</summary>
        public static void HandleAccessDenied(Exception ex)
        {
            HttpResponse response = HttpContext.Current.Response;
            response.Clear();
            response.StatusCode = 403;
            response.Write("Access denied.");
            response.End();
        }
    }
}

namespace Microsoft.SharePoint
{
    /// <summary>The site collection and web that the request's address belongs to.</summary>
    public class SPContext
    {
        readonly SPSite site;
        SPContext(SPSite site) { this.site = site; }

        public static SPContext Current
        {
            get
            {
                HttpContext context = HttpContext.Current;
                if (context == null) return null;
                var current = context.Items["SPContext"] as SPContext;
                if (current == null)
                    context.Items["SPContext"] = current = new SPContext(new SPSite(context.Request.Url.GetLeftPart(UriPartial.Authority)));
                return current;
            }
        }

        public SPSite Site { get { return site; } }
        public SPWeb Web { get { return site.RootWeb; } }
    }
}

namespace Microsoft.SharePoint.WebControls
{
    public class LayoutsPageBase : Page { }

    /// <summary>The page's form digest; the stand-in renders it as an empty hidden field.</summary>
    public class FormDigest : WebControl
    {
        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<input type=\"hidden\" name=\"__REQUESTDIGEST\" value=\"\" />");
        }
    }

    public class SPControl : Control
    {
        public static SPSite GetContextSite(HttpContext context) { return SPContext.Current.Site; }
    }
}
