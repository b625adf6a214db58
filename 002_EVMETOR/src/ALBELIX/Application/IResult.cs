namespace EVMETOR.ALBELIX.Application
{
    /// <summary>
    /// 返回前台统一类
    /// </summary>
    public class IResult
    {
        /// <summary>
        /// A new result starts out as success with code 200, so callers only have to set State and
        /// Msg when something fails.
        /// </summary>
        public IResult()
        {
            State = true;
            Code = 200;
            Msg = "操作成功";
        }
        /// <summary>
        /// 状态
        /// </summary>
        public bool State { get; set; }
        /// <summary>
        /// code值
        /// </summary>
        public int Code { get; set; }
        /// <summary>
        /// 消息
        /// </summary>
        public string Msg { get; set; }

        /// <summary>
        /// 返回对象体
        /// </summary>
        public object Data { get; set; }
    }
}
