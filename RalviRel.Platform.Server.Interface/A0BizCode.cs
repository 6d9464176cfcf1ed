namespace RalviRel.Platform.Server.Interface
{
    /// <summary>
    /// A0开头的业务码
    /// </summary>
    public class A0BizCode
    {
        /// <summary>
        /// Each code is matched as an exact string, so changing a value breaks clients still
        /// sending the old one.
        /// </summary>
        public const string Login = "A0.1000";//登录
        public const string GetUserByDept = "A0.1001";// 根据部门Id 获取用户
        public const string SaveData = "A0.1002";// 通用保存业务码
        public const string GetDept = "A0.1003";//获取部门
    }
}
