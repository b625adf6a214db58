/*
 * Serves dish, set-meal, special-price and promotion data for one merchant and shop, and keeps
 * dish pictures on disk. Query methods forward to the MST or XSK implementation chosen by
 * GetDataAccess; each implementation is created on first use and reused for this instance's
 * lifetime. Cached results live in DatabaseInfoMgr's shared object cache under keys shaped
 * merchant_shop_suffix, and ClearDishCache drops all six suffixes for every key starting with the
 * merchant number and an underscore. Pictures are read from the merchant database and written as
 * two JPEG files under DishImages/merchant.
 */
using EVMETOR.Core;
using EVMETOR.Core.Utils;
using EVMETOR.ESHOP5.Common;
using EVMETOR.Food.Mobile.Middleware.Entities;
using EVMETOR.Food.Mobile.Middleware.Models;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;

namespace EVMETOR.Food.Mobile.Service.DataAccess
{
    /// <summary>
    /// 菜品数据访问
    /// </summary>
    public class DishDataAccess : BaseDataAccess<IDataAccess.BaseDishDataAccess>
    {
        /// <summary>
        /// 菜品价格缓存的key
        /// </summary>
        public const string DISH_PRICE_CACHE_KEY = "dish_price_key";
        /// <summary>
        /// 菜品缓存的key
        /// </summary>
        public const string DISH_CACHE_KEY = "dish_key";
        /// <summary>
        /// 套餐缓存的key
        /// </summary>
        public const string DISH_SUIT_CACHE_KEY = "dish_suit_key";
        /// <summary>
        /// 特殊价菜品的缓存
        /// </summary>
        public const string DISH_SPRICE_CACHE_KEY = "dish_sprice_key";
        /// <summary>
        /// 存储促销的菜品
        /// </summary>
        public const string DISH_PROMOTION_CACHE_KEY = "dish_promotion_key";
        /// <summary>
        /// 存储促销的
        /// </summary>
        public const string PROMOTIONS_CACHE_KEY = "promotion_key";

        /// <summary>
        /// The base constructor throws when the merchant has no database record.
        /// </summary>
        public DishDataAccess(ContextModel context) : base(context)
        {
        }

        /// <summary>
        /// _dbInfo is the record fetched in the constructor, so a later reload of the file does not
        /// change which backend an existing instance uses.
        /// </summary>
        public List<DishSuitItemModel> GetSuitInfo(string suitNo)
        {
            return GetDataAccess().
                                        GetSuitInfo(suitNo);
        }

        public Dictionary<string, List<SpecialPriceModel>> GetSpecialPrice()
        {
            return GetDataAccess().
                            GetSpecialPrice();
        }

        public Dictionary<string, List<DishPromotionModel>> GetDishPromotions()
        {
            return GetDataAccess().
                                GetDishPromotions();
        }

        public PromotionModel GetPromotion()
        {
            return GetDataAccess().
                                    GetPromotion();
        }

        public List<PageDishModel> GetMerchantDishList()
        {
            return GetDataAccess().
                                        GetMerchantDishList();
        }

        /// <summary>
        /// 获取菜品价格缓存信息
        /// </summary>
        public Dictionary<string, PageDishModel> GetDishPriceCache()
        {
            // Merchant "M1" and shop "S1" give the key "M1_S1_dish_price_key".
            var key = string.Format("{0}_{1}_{2}", this._context.MerchantNo, this._context.ShopNo, DISH_PRICE_CACHE_KEY);
            var cacheValue = DatabaseInfoMgr.Manager.GetCache<Dictionary<string, PageDishModel>>(key);
            if (cacheValue == null)
            {
                // The result is discarded; the cache is read again, so the price entry is found
                // only if this call stored it under the same key.
                this.GetMerchantDishList();
                cacheValue = DatabaseInfoMgr.Manager.GetCache<Dictionary<string, PageDishModel>>(key);
            }
            // Null is returned when the entry is still missing after the refill attempt.
            if (cacheValue != null)
            {
                return cacheValue;
            }
            return null;

        }
        /// <summary>
        /// 清除菜品缓存信息
        /// </summary>
        public void ClearDishCache()
        {
            // Prefix "M1_" with each suffix clears that entry for every shop of merchant M1. The
            // last suffix "_promotion_key" also matches "_dish_promotion_key" keys, which the
            // previous pass already removed.
            var keyStart = string.Format("{0}_", _context.MerchantNo);
            var keyEnd = string.Format("_{0}", DISH_CACHE_KEY);
            DatabaseInfoMgr.Manager.RemoveCache(keyStart, keyEnd);
            keyEnd = string.Format("_{0}", DISH_PRICE_CACHE_KEY);
            DatabaseInfoMgr.Manager.RemoveCache(keyStart, keyEnd);
            keyEnd = string.Format("_{0}", DISH_SUIT_CACHE_KEY);
            DatabaseInfoMgr.Manager.RemoveCache(keyStart, keyEnd);
            keyEnd = string.Format("_{0}", DISH_SPRICE_CACHE_KEY);
            DatabaseInfoMgr.Manager.RemoveCache(keyStart, keyEnd);
            keyEnd = string.Format("_{0}", DISH_PROMOTION_CACHE_KEY);
            DatabaseInfoMgr.Manager.RemoveCache(keyStart, keyEnd);
            keyEnd = string.Format("_{0}", PROMOTIONS_CACHE_KEY);
            DatabaseInfoMgr.Manager.RemoveCache(keyStart, keyEnd);
        }

        /// <summary>
        /// 将特定的菜品下载到本地
        /// </summary>
        /// <param name="dishNo"></param>
        /// <returns></returns>
        public bool SaveMerchantPicture(string dishNo)
        {
            // Stopped merchants and query errors throw here, outside the try block, so they reach
            // the caller instead of returning false.
            var db = _dbInfo.Context(_context.Request);
            var dishList = db.Query<DishPicture>().Where(a => a.Dishno == dishNo);
            // No picture row or an empty picture returns false without touching the disk.
            if (dishList.Count() > 0)
            {
                var dish = dishList.FirstOrDefault();
                if (dish.Picture != null && dish.Picture.Length > 0)
                {
                    try
                    {
                        var dir = System.AppDomain.CurrentDomain.BaseDirectory;
                        var path = Path.Combine(dir, "DishImages", _context.MerchantNo);
                        if (!Directory.Exists(path))
                        {
                            Directory.CreateDirectory(path);
                        }
                        // The byte array is decoded once for each output size, and each Image is
                        // disposed after its file is written.
                        using (var image = System.Drawing.Image.FromStream(new MemoryStream(dish.Picture)))
                        {
                            // Dish "D01" of merchant "M1" gives "DishImages/M1/D01x256.jpg" under
                            // the application base directory.
                            var relativePath = string.Format("DishImages/{1}/{0}x256.jpg", dishNo, _context.MerchantNo);
                            var absolutePath = Path.Combine(dir, relativePath);
                            // A dish or merchant number that resolves outside the merchant folder
                            // throws ArgumentException here, which the catch below logs before
                            // returning false.
                            EnsureInFolder(path, absolutePath);
                            // Resizing happens only when both sides exceed 256: a 300x200 picture
                            // is saved at its own size, while a 400x300 one goes through
                            // ImageHelper.ZoomAuto with a 256x256 bound.
                            if (image.Width > 256 && image.Height > 256)
                            {
                                using (var newImage = ImageHelper.ZoomAuto(image, 256, 256, "", ""))
                                {
                                    using (var file = new FileStream(absolutePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                                    {
                                        newImage.Save(file, ImageFormat.Jpeg);
                                    }
                                }
                            }
                            else
                            {
                                using (var file = new FileStream(absolutePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                                {
                                    image.Save(file, ImageFormat.Jpeg);
                                }
                            }

                        }
                        using (var image = System.Drawing.Image.FromStream(new MemoryStream(dish.Picture)))
                        {
                            var relativePath = string.Format("DishImages/{1}/{0}x50.jpg", dishNo, _context.MerchantNo);
                            var absolutePath = Path.Combine(dir, relativePath);
                            EnsureInFolder(path, absolutePath);
                            // This file's bound is 150: a 200x120 picture is saved unchanged,
                            // while a 200x160 one goes through ZoomAuto with a 150x150 bound.
                            if (image.Width > 150 && image.Height > 150)
                            {
                                using (var newImage = ImageHelper.ZoomAuto(image, 150, 150, "", ""))
                                {
                                    using (var file = new FileStream(absolutePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                                    {
                                        newImage.Save(file, ImageFormat.Jpeg);
                                    }
                                }
                            }
                            else
                            {
                                using (var file = new FileStream(absolutePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                                {
                                    image.Save(file, ImageFormat.Jpeg);
                                }
                            }

                        }
                        // True only after both files have been written.
                        return true;
                    }
                    catch (Exception exImage)
                    {
                        // If the second file fails, the first may already be on disk even though
                        // the method returns false.
                        Logger.Error(string.Format("菜品图片保存失败,菜品编号{0}:{1}", dishNo, exImage.Message));
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 删除菜品对应的图片资源
        /// </summary>
        /// <returns></returns>
        public bool RemoveMerchantPicture(string dishNo)
        {
            // The folder is created even though this method only deletes; true is returned whether
            // or not either file existed.
            var dir = System.AppDomain.CurrentDomain.BaseDirectory;
            var path = Path.Combine(dir, "DishImages", _context.MerchantNo);
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            try
            {
                #region 删除50*50图
                var relativePath = string.Format("DishImages/{1}/{0}x50.jpg", dishNo, _context.MerchantNo);
                var absolutePath = Path.Combine(dir, relativePath);
                EnsureInFolder(path, absolutePath);
                if (File.Exists(absolutePath))
                {
                    File.Delete(absolutePath);
                }
                #endregion

                #region 删除256*256图
                var largeRelativePath = string.Format("DishImages/{1}/{0}x256.jpg", dishNo, _context.MerchantNo);
                var largeAbsolutePath = Path.Combine(dir, largeRelativePath);
                EnsureInFolder(path, largeAbsolutePath);
                if (File.Exists(largeAbsolutePath))
                {
                    File.Delete(largeAbsolutePath);
                }
                #endregion
                return true;
            }
            catch (Exception exImage)
            {
                Logger.Error(string.Format("删除菜品{0}图片失败:{1}", dishNo, exImage.Message));
            }
            return false;
        }

        /// <summary>
        /// Both paths are resolved to full form and the folder gets one trailing separator, so
        /// "DishImages/M1" does not accept "DishImages/M10/x.jpg". The comparison ignores case,
        /// matching Windows paths.
        /// </summary>
        private static void EnsureInFolder(string folder, string filePath)
        {
            var basePath = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(filePath).StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("菜品图片路径无效：" + filePath);
            }
        }
        /// <summary>
        /// Passing this lets the implementation reach the merchant context and database record
        /// through its ContextAccess property.
        /// </summary>
        protected override IDataAccess.BaseDishDataAccess MSTDataAccess
        {
            get
            {
                if (_MSTDataAccess == null)
                {
                    _MSTDataAccess = new MST_DishDataAccess(this);
                }
                return _MSTDataAccess;
            }
        }

        protected override IDataAccess.BaseDishDataAccess XSKDataAccess
        {
            get
            {
                if (_XSKDataAccess == null)
                {
                    _XSKDataAccess = new XSK_DishDataAccess(this);
                }
                return _XSKDataAccess;
            }
        }
    }
}
