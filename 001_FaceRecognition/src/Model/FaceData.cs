using System.Collections.Generic;
using System.Drawing;
using FaceRecognition.Model.ReadSense;

namespace FaceRecognition.Model
{
    /// <summary>
    /// 人脸
    /// </summary>
    public class FaceData
    {
        /// <summary>
        /// 人员ID
        /// </summary>
        public string FaceID { get; set; }

        /// <summary>
        /// 图片地址
        /// </summary>
        public string PicUrl { get; set; }

        public int Age { get; set; }

        /// <summary>
        /// 下载的图片
        /// </summary>
        public Image Pic { get; set; }
    }

    /// <summary>
    /// 当天到店统计
    /// </summary>
    public class FaceTotalData
    {
        /// <summary>
        /// 到访总人数
        /// </summary>
        public long PeopleTotal { get; set; }

        /// <summary>
        /// 两小时一段的人数
        /// </summary>
        public HoursData FaceHoursData { get; set; }

        public List<FaceAgeData> FaceAgeDataList { get; set; }

        public SexData FaceSexData { get; set; }
    }

    /// <summary>
    /// 年龄段人数
    /// </summary>
    public class FaceAgeData
    {
        /// <summary>
        /// 年龄段
        /// </summary>
        public string AgeRange { get; set; }

        public long Count { get; set; }
    }
}
