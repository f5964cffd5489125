/*
 * Runs the host from test data and reads its screen as text. A secure device starts on the
 * operations list with an Add button. With secure: false the security page stays up through a
 * retry, and it only gives way to the operations list once the secure command has been given.
 */
using Prirenix.Host;
using Xunit;

namespace Prirenix.Tests
{
    public class HostTests
    {
        [Fact]
        public void StartShowsTheOperationsList()
        {
            TestData.Load();
            Program.Start();
            var screen = Program.Screen();
            Assert.StartsWith("== Operations ==", screen);
            Assert.Contains("[Add]", screen);
        }

        [Fact]
        public void InsecureDeviceShowsTheSecurityPageUntilItIsSecure()
        {
            TestData.Load();
            Program.Start(secure: false);
            Assert.StartsWith("== Device not secure ==", Program.Screen());
            Assert.Null(Program.Execute("tap Try again"));
            Assert.StartsWith("== Device not secure ==", Program.Screen());

            Assert.Null(Program.Execute("secure"));
            Assert.Null(Program.Execute("tap Try again"));
            Assert.StartsWith("== Operations ==", Program.Screen());
        }
    }
}
