/*
 * Serves dish images from the DishImages folder under the application base directory and fetches
 * an image through DishDataAccess when it is missing. Two endpoints download or remove one dish's
 * picture and answer "1" or "0". PicturesRefresh repeats the download for each dish that has a
 * picture. The class derives directly from ApiController, so each action builds its ContextModel
 * by hand from route values.
 */
using EVMETOR.Food.Mobile.Middleware.Models;
using EVMETOR.Food.Mobile.Service.DataAccess;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web;
using EVMETOR.ESHOP5.Common;

namespace EVMETOR.Food.Mobile.Service.Controller
{
    public class DishImagesController : ApiController
    {
        [HttpGet]
        [Route("Pictrue/Modified/{merchantId}/{dishNo}")]
        public string PictrueModified(string merchantId, string dishNo)
        {
            var contextModel = new ContextModel();
            contextModel.MerchantNo = merchantId;
            contextModel.Request = this.Request;
            var dishDataAccess = new DishDataAccess(contextModel);

            //下载最新图片到本地
            bool saved = dishDataAccess.SaveMerchantPicture(dishNo);
            // The caller gets a plain "1" or "0" string instead of an APIResult.
            if (!saved)
            {
                return "0";
            }
            return "1";
        }
        [Route("Pictrue/Remove/{merchantId}/{dishNo}")]
        [HttpGet]
        public string PictrueRemove(string merchantId, string dishNo)
        {
            var contextModel = new ContextModel();
            contextModel.MerchantNo = merchantId;
            contextModel.Request = this.Request;
            var dishDataAccess = new DishDataAccess(contextModel);

            bool removed = dishDataAccess.RemoveMerchantPicture(dishNo);
            if (!removed)
            {
                return "0";
            }
            return "1";
        }

        [HttpGet]
        [Route("DishImages/{merchantNo}/{*path}")]
        public HttpResponseMessage Get(string merchantNo, string path)
        {
            // merchantNo and the catch-all path map into DishImages. For example, m1 with
            // a/1001x50.jpg resolves to <base>/DishImages/m1/a/1001x50.jpg.
            string relativePath = string.Format("DishImages/{0}/{1}", merchantNo, path);
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string imagesRoot = Path.GetFullPath(Path.Combine(baseDir, "DishImages"));
            // The trailing separator stops a sibling folder such as DishImagesX from passing the
            // prefix check below.
            if (!imagesRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                imagesRoot += Path.DirectorySeparatorChar;
            }
            string absolutePath;
            try
            {
                // GetFullPath collapses .. segments and throws on malformed paths, which are
                // answered with 404.
                absolutePath = Path.GetFullPath(Path.Combine(baseDir, relativePath));
            }
            catch (Exception)
            {
                return Request.CreateResponse(HttpStatusCode.NotFound);
            }
            // Any path that resolves outside the DishImages root gets a 404 before the disk is
            // touched.
            if (!absolutePath.StartsWith(imagesRoot, StringComparison.OrdinalIgnoreCase))
            {
                return Request.CreateResponse(HttpStatusCode.NotFound);
            }

            FileInfo fileinfo = new FileInfo(absolutePath);

            // 自动从云端拉取图片
            if (!fileinfo.Exists || fileinfo.Length == 0)
            {

                string pictureName = fileinfo.Name;
                // The dish number is the file name before the x50.jpg or x256.jpg suffix, so
                // 1001x256.jpg gives 1001. A name with neither suffix is used whole, and a name
                // that is only a suffix yields no parts and no fetch.
                string[] nameParts = pictureName.Split(new string[] { "x50.jpg", "x256.jpg" }, StringSplitOptions.RemoveEmptyEntries);
                if (nameParts.Length > 0)
                {
                    string dishNo = nameParts[0];
                    var contextModel = new ContextModel();
                    contextModel.MerchantNo = merchantNo;
                    contextModel.Request = this.Request;
                    var dishDataAccess = new DishDataAccess(contextModel);
                    // The save result is not checked, and the file at the same path is served
                    // whether or not the fetch wrote it.
                    dishDataAccess.SaveMerchantPicture(dishNo);
                }
            }

            return StaticFileCore.Instance.Get(Request, absolutePath, false);
        }

        [Route("Pictrue/PicturesRefresh/{MerchantNo}/{ShopNo}")]
        [HttpGet]
        public string PicturesRefresh(string MerchantNo, string ShopNo)
        {
            try
            {
                var contextModel = new ContextModel();
                contextModel.MerchantNo = MerchantNo;
                contextModel.ShopNo = ShopNo;
                contextModel.Request = this.Request;
                var dishDataAccess = new DishDataAccess(contextModel);

                var dishList = dishDataAccess.GetMerchantDishList();
                var ableDishs = dishList.Where(p => p.Pic != null);
                foreach (PageDishModel dish in ableDishs)
                {
                    // Each dish is downloaded through PictrueModified, and its "1" or "0" answer
                    // is ignored; only an exception makes the whole refresh return "0".
                    PictrueModified(MerchantNo, dish.ID);
                }
                return "1";
            }
            catch
            {
                return "0";
            }
        }

    }
}
