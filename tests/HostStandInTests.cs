/*
 * Checks two host queries against WMI on the machine running the tests. The hard-disk ID must
 * equal the first Win32_PhysicalMedia serial number, and the serial-port list must match the
 * Win32_PnPEntity names that contain "(COM".
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using LanveBex.ComTools.Client;
using LanveBex.Win.Cashier.Classics.HD;
using Xunit;

namespace Tests
{
    public class HostStandInTests
    {
        [Fact]
        public void HardDiskIdIsTheFirstReportedSerialAfterTheWmiRestart()
        {
            var output = new StringWriter();
            var old = Console.Out;
            // Console output is captured to check the restart message and is restored in the
            // finally block.
            Console.SetOut(output);
            string id;
            try { id = HDHelper.GetHardDiskID(); }
            finally { Console.SetOut(old); }
            Assert.Contains("WMI服务重启成功", output.ToString());

            var first = new ManagementObjectSearcher("SELECT * FROM Win32_PhysicalMedia").Get().Cast<ManagementObject>().FirstOrDefault();
            // With no physical media the expected ID is null.
            Assert.Equal(first == null ? null : first["SerialNumber"].ToString().Trim(), id);
        }

        [Fact]
        public void SerialPortsAreListedAsDescriptionDotPort()
        {
            var names = new ManagementObjectSearcher("select * from Win32_PnPEntity").Get().Cast<ManagementObject>()
                .Select(m => m["Name"].ToString()).Where(n => n.Contains("(COM")).ToList();
            // Everything before the last '(' is kept, then a dot, then the port without ')': "USB
            // Serial (COM3)" becomes "USB Serial .COM3".
            var expected = names.Select(n => n.Substring(0, n.LastIndexOf('(')) + "." + n.Substring(n.LastIndexOf('(') + 1).TrimEnd(')')).ToList();
            Assert.Equal(expected, new ComClient().GetAllComs());
        }
    }
}
