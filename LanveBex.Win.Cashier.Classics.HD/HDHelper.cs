/*
 * Reads a disk serial number through WMI after restarting the Winmgmt service, so the query runs
 * against a freshly started service. GetHardDiskID calls RestartWmiService first, then takes
 * SerialNumber from the first Win32_PhysicalMedia row.
 */
using System;
using System.Management;
using System.ServiceProcess;  // Winmgmt服务控制所需

namespace LanveBex.Win.Cashier.Classics.HD
{
  public class HDHelper
{
    /// <summary>
    /// 强制重启WMI服务（Winmgmt）以清除服务状态
    /// </summary>
    public static void RestartWmiService()
    {
        try
        {
            // Winmgmt是WMI服务的名称
            using ServiceController sc = new ServiceController("Winmgmt");
            
            // 先停止服务（如果正在运行）
            if (sc.Status == ServiceControllerStatus.Running)
            {
                sc.Stop();
                // A stop that takes longer than ten seconds throws, which skips Start and lands in
                // the catch.
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
            }
            
            // 再启动服务
            sc.Start();
            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
            Console.WriteLine("WMI服务重启成功");
        }
        catch (Exception ex)
        {
            // Failures are only logged, so GetHardDiskID still runs its query.
            Console.WriteLine("重启WMI服务失败：" + ex.Message);
        }
    }
    
    public static string GetHardDiskID()
    {
        try
        {
            // 先强制重启WMI服务
            RestartWmiService();
            
            // 创建管理对象
            using ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT * FROM Win32_PhysicalMedia");
            using ManagementObjectCollection media = s.Get();
            string HardDiskId = null;
            
            // 提取序列号
            foreach (ManagementObject mo in media)
            {
                // Only the first row counts; a null SerialNumber makes ToString throw, giving "".
                HardDiskId = mo["SerialNumber"].ToString().Trim();
                break;
            }
            // Null means no rows came back, while "" means an exception.
            return HardDiskId;
        }
        catch
        {
            return "";
        }
    }
}
}
