/*
 * Mirrors a face-analytics platform's JSON fields in snake_case so they deserialize by name.
 * Arrival events carry a person id and a FaceImage. HoursData, AgeData and SexData hold daily
 * counts, and AgeData converts to the module's FaceAgeData.
 */
using System.Collections.Generic;

namespace FaceRecognition.Model.ReadSense
{
    /// <summary>
    /// 登录应答
    /// </summary>
    public class SignInData
    {
        public string auth_token { get; set; }
    }

    /// <summary>
    /// 图片
    /// </summary>
    public class FaceImage
    {
        public string url { get; set; }
    }

    /// <summary>
    /// 到店事件
    /// </summary>
    public class EventData
    {
        public string person_id { get; set; }
        public int age { get; set; }
        public FaceImage original_face { get; set; }
    }

    /// <summary>
    /// 到店事件（光麟）
    /// </summary>
    public class EventData_Lig
    {
        public string person_id { get; set; }
        public FaceImage original_face { get; set; }
        /// <summary>
        /// Unlike EventData, this event keeps age and quality score inside first_face rather than
        /// on the event itself.
        /// </summary>
        public FirstFace first_face { get; set; }
    }

    /// <summary>
    /// 事件中的第一张人脸
    /// </summary>
    public class FirstFace
    {
        public int age { get; set; }

        /// <summary>
        /// 人脸质量分（0-1）
        /// </summary>
        public float face_score { get; set; }
    }

    /// <summary>
    /// 注册应答
    /// </summary>
    public class RegisterResult
    {
        public string person_id { get; set; }
        public FaceImage avatar { get; set; }
    }

    /// <summary>
    /// 两小时一段的到店人数（键为时段起点）
    /// </summary>
    public class HoursData
    {
        /// <summary>
        /// Each field counts arrivals in the two hours starting at the named hour: zero covers
        /// 0:00–2:00 and twenty_two covers 22:00–24:00.
        /// </summary>
        public long zero { get; set; }
        public long two { get; set; }
        public long four { get; set; }
        public long six { get; set; }
        public long eight { get; set; }
        public long ten { get; set; }
        public long twelve { get; set; }
        public long fourteen { get; set; }
        public long sixteen { get; set; }
        public long eighteen { get; set; }
        public long twenty { get; set; }
        public long twenty_two { get; set; }
    }

    /// <summary>
    /// 年龄段人数
    /// </summary>
    public class AgeData
    {
        public string age { get; set; }
        public long count { get; set; }

        public static explicit operator FaceAgeData(AgeData data)
        {
            // A plain field copy: age "a" with count 5 becomes AgeRange "a" with Count 5. Casting
            // a null AgeData throws NullReferenceException.
            return new FaceAgeData() { AgeRange = data.age, Count = data.count };
        }
    }

    /// <summary>
    /// 性别人数
    /// </summary>
    public class SexData
    {
        public long male { get; set; }
        public long female { get; set; }
        public long unknown { get; set; }
        /// <summary>
        /// 未检测到人脸
        /// </summary>
        public long no_face { get; set; }
    }
}
