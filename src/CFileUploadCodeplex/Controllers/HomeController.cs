/*
 * Serves the upload page and its progress endpoint. Index and UploadFile put a GUID in ViewBag to
 * identify one upload, and Status returns CFileUpload's percent for that GUID as JSON. SaveFile
 * only acknowledges the post, because Application_BeginRequest writes multipart bodies to disk
 * before MVC runs.
 */
using System;
using System.Web.Mvc;
using System.Web; 

using FileUpload;

namespace CFileUploadCodeplex.Controllers
{
    public class HomeController : Controller
    {
        public ActionResult Index()
        {
            // A fresh GUID on each page load keys the progress entry that Status is later polled
            // for.
            ViewBag.FileId = Guid.NewGuid();
            return View();
        }

        public PartialViewResult UploadFile(Guid id)
        {
            ViewBag.FileId = id;
            return PartialView();
        }

        [HomeController.AjaxNoCache]
        public ActionResult Status(Guid id)
        {   
            return Json(new
            {
                success = true,
                percent = CFileUpload.CheckProgress(id)
            }, JsonRequestBehavior.AllowGet);
        }
        
        [HttpPost]
        public string SaveFile()
        {
            return "Uploadcomplete";
        }

        public class AjaxNoCacheAttribute : ActionFilterAttribute
        {
            public override void OnResultExecuted(ResultExecutedContext filterContext)
            {
                if (filterContext.RequestContext.HttpContext.Request.IsAjaxRequest())
                {
                    // A past expiry, no-cache and no-store together stop the browser from reusing
                    // an earlier progress response on repeated polls.
                    filterContext.HttpContext.Response.Cache.SetExpires(DateTime.UtcNow.AddDays(-1));
                    filterContext.HttpContext.Response.Cache.SetValidUntilExpires(false);
                    filterContext.HttpContext.Response.Cache.SetCacheability(HttpCacheability.NoCache);
                    filterContext.HttpContext.Response.Cache.SetNoStore();
                }
            }
        }
    }
}
