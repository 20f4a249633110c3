/*
 * Data holder pairing a controller's number with its Id, with no logic.
 */
namespace WELBELOR.HyperV.API
{
    public class VmController
    {
        public VmController() { }

        public int ControllerNumber { get; set; }

        /// <summary>
        /// 虚拟化控制器Id，在vm下唯一
        /// </summary>
        public string Id { get; set; }
    }
}
