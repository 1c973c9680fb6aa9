using System;
using System.Reflection;
using Xunit;

namespace VPScmd.Tests
{
    public class StartTests : JobTest
    {
        [Fact]
        public void MainRefusesWithoutALicence()
        {
            // mono VPScmd.exe list: the licence check in the registry fails first.
            MethodInfo main = typeof(MainCreateVm).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.Equal(1, main.Invoke(null, new object[] { new[] { "list" } }));
            Assert.Contains("参数无效A!", Printed());
        }
    }
}
