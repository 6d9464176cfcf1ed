/*
 * Holds process-wide login, user and platform settings in static fields that any client code can
 * read or replace. ICBase.GetUrl, for example, reads PlatformConfig.PlatformSrvUrl. The three
 * holders start as empty objects rather than null, so reading their properties before login
 * returns null or default values instead of throwing.
 */
using System.Drawing;

namespace RalviRel.Platform.IC.Common
{
    public class LocalCache
    {
        public static LoginInfo LoginInfo = new LoginInfo();//登录信息
        public static LoginUserInfo LoginUserInfo = new LoginUserInfo();//当前登录用户信息
        public static PlatformConfig PlatformConfig = new PlatformConfig();//平台信息


        public static int AutoCloseMinute = 0;//超时自动关闭
    }
    public class LoginInfo {
        /// <summary>
        /// 登录部门id
        /// </summary>
        public string DeptID { get; set; }
        /// <summary>
        /// 登录部门名称
        /// </summary>
        public string DeptName { get; set; }
        /// <summary>
        /// IP地址
        /// </summary>
        public object IPAddress { get; set; }
        /// <summary>
        /// 客户端名
        /// </summary>
        public string PCName { get; set; }
        /// <summary>
        /// 登录区域
        /// </summary>
        public string WorkAreaID { get; set; }
        /// <summary>
        /// 登录机构ID
        /// </summary>
        public string OrgID { get; set; }

        /// <summary>
        /// Stays at 0 until it is assigned, and 0 is not one of the declared OrgType members.
        /// </summary>
        public OrgType OrgType { get; set; }
    }
    public class PlatformConfig
    {
        /// <summary>
        /// Used by ICBase.GetUrl as the default endpoint for GetSrv, so it must hold an absolute
        /// URI.
        /// </summary>
        public string PlatformSrvUrl { get; set; }
        public string FileSrvUrl { get; set; }
        public string WebSocketSrvUrl { get; set; }
        public string BarCodePrinter { get; set; }

        public string TempFilePath { get; set; }
        public string CurrentVersion { get; set; }
    }
    /// <summary>
    /// UserPost and UserFaceImage stay null until they are assigned, so code that reads them must
    /// check for null.
    /// </summary>
    public class LoginUserInfo {
        public string UserID { get; set; }
        /// <summary>
        /// 登录工号
        /// </summary>
        public string UserCode { get; set; }
        /// <summary>
        /// 登录名
        /// </summary>
        public string UserName { get; set; }
        /// <summary>
        /// 人员岗位
        /// </summary>
        public System.Data.DataTable UserPost { get; set; }
        /// <summary>
        /// 登录用户头像
        /// </summary>
        public Image UserFaceImage { get; set; }



    
    }
    /// <summary>
    /// Explicit values start at 1, so default(OrgType) matches no named member.
    /// </summary>
    public enum OrgType { 
        区域供应室=1,
        二级医院=2,
        三级医院=3
    }

}
