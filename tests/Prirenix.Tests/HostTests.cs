using Prirenix.Host;
using Prirenix.Mobile;
using Xunit;

namespace Prirenix.Tests
{
    public class HostTests
    {
        class Checker : BaseSecurityChecker
        {
            public bool Secure;
            public override bool IsSecure => Secure;
        }

        [Fact]
        public void StartShowsTheOperationsList()
        {
            TestData.Load();
            Program.Start(new BaseSecurityChecker());
            var screen = Program.Screen();
            Assert.StartsWith("== Operations ==", screen);
            Assert.Contains("[Add]", screen);
        }

        [Fact]
        public void InsecureDeviceShowsTheSecurityPageUntilItIsSecure()
        {
            TestData.Load();
            var checker = new Checker();
            Program.Start(checker);
            Assert.StartsWith("== Device not secure ==", Program.Screen());
            Assert.Null(Program.Execute("tap Try again"));
            Assert.StartsWith("== Device not secure ==", Program.Screen());

            checker.Secure = true;
            Assert.Null(Program.Execute("tap Try again"));
            Assert.StartsWith("== Operations ==", Program.Screen());
        }
    }
}
