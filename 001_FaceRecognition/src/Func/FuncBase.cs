namespace FaceRecognition.Func
{
    /// <summary>
    /// 结果状态
    /// </summary>
    public enum FuncResultStatus
    {
        Fail,
        Success
    }

    /// <summary>
    /// 功能的结果
    /// </summary>
    public class FuncResult<T>
    {
        public FuncResultStatus Status { get; set; }

        /// <summary>
        /// 提示信息
        /// </summary>
        public string Msg { get; set; }

        public T Data { get; set; }
    }

    /// <summary>
    /// 平台功能：先登录（SignIn），再执行（Func）
    /// </summary>
    /// <typeparam name="T">返回数据类型</typeparam>
    /// <typeparam name="S">参数类型</typeparam>
    abstract class FuncBase<T, S>
    {
        /// <summary>
        /// 平台登录，授权数据保存在参数中
        /// </summary>
        internal abstract FuncResult<bool> SignIn(S param);

        /// <summary>
        /// 执行功能
        /// </summary>
        internal abstract FuncResult<T> Func(S param);
    }
}
