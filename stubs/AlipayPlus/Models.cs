// Stand-in for the Alipay Dragonfly terminal SDK's models (AlipayPlus.Model): the request envelope sent over the
// serial line and the reply handed back through the callback.
using Newtonsoft.Json;

namespace AlipayPlus.Model
{
    /// <summary>
    /// 发往蜻蜓的请求
    /// </summary>
    public class DragonflyModelMain<T>
    {
        /// <summary>
        /// 目标应用
        /// </summary>
        public string target { get; set; }

        public ContentData<T> content { get; set; }
    }

    /// <summary>
    /// 请求内容
    /// </summary>
    public class ContentData<T>
    {
        public string method { get; set; }

        [JsonProperty("data")]
        public T Data { get; set; }
    }

    /// <summary>
    /// 蜻蜓的回复
    /// </summary>
    public class DragonflyRefModel
    {
        public DragonflyRefContent content { get; set; }
    }

    /// <summary>
    /// 回复内容，status为"0"表示成功
    /// </summary>
    public class DragonflyRefContent
    {
        public string method { get; set; }

        public string status { get; set; }

        public DragonflyRefData data { get; set; }
    }

    /// <summary>
    /// 回复数据
    /// </summary>
    public class DragonflyRefData
    {
        /// <summary>
        /// 支付宝用户ID
        /// </summary>
        public string buyerId { get; set; }

        /// <summary>
        /// 付款码
        /// </summary>
        public string barCode { get; set; }

        /// <summary>
        /// 手机号
        /// </summary>
        public string phoneNo { get; set; }
    }
}
