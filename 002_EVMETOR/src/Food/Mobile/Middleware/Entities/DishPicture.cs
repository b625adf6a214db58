/*
 * Maps a stored dish image: Dishno comes from ch_dishno and the raw image bytes from img_picture.
 */
using EVMETOR.Core.Data.Mapping;

namespace EVMETOR.Food.Mobile.Middleware.Entities
{
    /// <summary>
    /// 菜品图片
    /// </summary>
    [Table("BD_DishPicture")]
    public class DishPicture
    {
        [Column("ch_dishno")]
        public string Dishno { get; set; }

        [Column("img_picture")]
        public byte[] Picture { get; set; }
    }
}
