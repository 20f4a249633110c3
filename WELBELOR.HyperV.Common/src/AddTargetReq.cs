/*
 * Request data for adding a target: a path, a backup flag, a task ID, a base share path and a
 * network login name and password.
 */
namespace WELBELOR.HyperV.Common
{
    public class AddTargetReq
    {
        public string Path { get; set; }
        public bool IsBackup { get; set; }
        public int iTaskID { get; set; }
        public string BaseSharePath { get; set; }
        /// <summary>
        /// 网络登录名
        /// </summary>
        public string UserName { get; set; }
        /// <summary>
        /// 网络登录密码
        /// </summary>
        public string Password { get; set; }
    }
}
