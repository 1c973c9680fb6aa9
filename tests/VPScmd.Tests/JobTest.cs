/*
 * Base class for the job tests: the constructor gives each test a fresh folder under the temp
 * path, points HYPERV_STANDIN and windir into it and redirects Console.Out to a buffer; Dispose
 * restores the console and deletes the folder. Because these settings are process-wide, test
 * parallelization is turned off for the assembly. The helpers wrap the project's own classes to
 * create VMs, change their state, read listing lines, logs and WMI settings, and call private
 * statics of MainCreateVm by reflection.
 */
using System;
using System.IO;
using System.Management;
using System.Reflection;
using System.Text;
using VPScmd;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace VPScmd.Tests
{
    /// <summary>
    /// Each test gets its own Hyper-V stand-in state and windir with the log folders the installer
    /// makes, and reads what the job printed.
    /// </summary>
    public abstract class JobTest : IDisposable
    {
        protected readonly string Dir;
        protected readonly string LogDir;
        /// <summary>
        /// Collects everything the code under test writes to the console until Printed drains it.
        /// </summary>
        private readonly StringWriter output = new StringWriter();
        /// <summary>
        /// The console writer in place before the test, put back in Dispose.
        /// </summary>
        private readonly TextWriter console = Console.Out;

        protected JobTest()
        {
            Dir = Path.Combine(Path.GetTempPath(), "vpscmd-" + Guid.NewGuid().ToString("N"));
            // These windir-relative log folders match the paths that Log and OpenLog build.
            LogDir = Dir + "/win/bravivel.com/freehost/log";
            Directory.CreateDirectory(LogDir);
            Directory.CreateDirectory(Dir + "/win/7i24.com/freehost/log");
            Environment.SetEnvironmentVariable("HYPERV_STANDIN", Dir + "/hyperv.xml");
            Environment.SetEnvironmentVariable("windir", Dir + "/win");
            Console.SetOut(output);
        }

        public void Dispose()
        {
            Console.SetOut(console);
            // The recursive delete removes every disk, log and ISO the test left behind.
            Directory.Delete(Dir, true);
        }

        /// <summary>What the job printed since the last call.</summary>
        protected string Printed()
        {
            string text = output.ToString();
            // Clearing the buffer makes each call return only text printed since the previous
            // call.
            output.GetStringBuilder().Clear();
            return text;
        }

        protected string Log(string vm, string folder = "bravivel.com")
        {
            return File.ReadAllText(Dir + "/win/" + folder + "/freehost/log/" + vm + ".txt", Encoding.GetEncoding("gb2312"));
        }

        protected static StreamWriter OpenLog(string vm)
        {
            // Opens in append mode, so writing through it adds to whatever the job already logged.
            return new StreamWriter(Environment.GetEnvironmentVariable("windir") + "/bravivel.com/freehost/log/" + vm + ".txt", true, Encoding.GetEncoding("gb2312"));
        }

        /// <summary>The line that listVm gives for the VM ("名称: vm 状态: ..."), or null.</summary>
        protected static string Listed(string vm)
        {
            foreach (string line in new MainCreateVm().listVm(false).Split('\n'))
            {
                // The space after the name keeps vps1 from matching a line for vps10.
                if (line.StartsWith("名称: " + vm + " ")) return line.Trim();
            }
            return null;
        }

        protected static string Create(string vm)
        {
            new MainCreateVm().CreateVm(vm, "note of " + vm);
            return vm;
        }

        protected static void Action(string vm, string action)
        {
            using (StreamWriter log = OpenLog(vm)) new MainCreateVm().RequestStateChange(vm, action, log);
        }

        /// <summary>The VM's settings of a class, through the project's own WMI query.</summary>
        protected static ManagementObjectCollection Settings(string vm, string className, string where = null)
        {
            // Settings are keyed by the VM's Name property rather than the name passed in, so that
            // is looked up first.
            string name = (string)Utility.GetTargetComputer(vm, new ManagementScope(@"root\virtualization"))["Name"];
            // For example, vps1 with where set to ResourceSubType = 'X' gives instanceId like
            // 'Microsoft:<Name>%' and ResourceSubType = 'X'.
            return new ModMeM().GetWmiObjects(className, "instanceId like 'Microsoft:" + name + "%'" + (where == null ? "" : " and " + where));
        }

        protected static object Setting(string vm, string className, string property, string where = null)
        {
            // Returns the property of the first match only, or null when nothing matches.
            foreach (ManagementObject settings in Settings(vm, className, where)) return settings[property];
            return null;
        }

        /// <summary>A private static of MainCreateVm that Main calls (DestroyVirtualSystem, VmShutdown).</summary>
        protected static void CallMain(string method, params object[] args)
        {
            // Reflection reaches the non-public static; an exception thrown inside it arrives
            // wrapped in TargetInvocationException.
            typeof(MainCreateVm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }
    }
}
