/*
 * Exercises OperationManager on an operation built by TestData: offline login against the stored
 * users, settings reloaded for the logged-in user, and deletion of a stored operation. xUnit
 * builds a new instance of the class for each test, so every test gets its own manager and
 * operation from these fields.
 */
using System.IO;
using Prirenix.Core;
using Xunit;

namespace Prirenix.Tests
{
    public class OperationManagerTests
    {
        readonly OperationManager manager = new OperationManager();
        readonly Operation operation = TestData.NewOperation();

        [Fact]
        public void OfflineLoginChecksTheStoredPasswordHash()
        {
            Assert.True(manager.LoginOperation(operation, "anna", "letmein"));
            Assert.Equal("u-anna", operation.User.Uid);
            Assert.Equal("u-anna", operation.Settings.UserUid);
            // A wrong password fails and also clears operation.User; an unknown user name fails as
            // well.
            Assert.False(manager.LoginOperation(operation, "anna", "wrong"));
            Assert.Null(operation.User);
            Assert.False(manager.LoginOperation(operation, "nobody", "letmein"));
        }

        [Fact]
        public void LoadSettingsClearsWhatTheUserMayNoLongerUse()
        {
            Assert.True(manager.LoginOperation(operation, "anna", "letmein"));
            operation.Settings.SessionUid = "s-2";
            operation.Settings.EntranceUid = "e-east";
            operation.Settings.Save();

            // A fresh manager reloads the saved settings. The session s-2 is dropped while
            // entrance e-east is kept, and a second reload leaves the session empty.
            new OperationManager().LoadSettings(operation);
            Assert.Null(operation.Settings.SessionUid);
            Assert.Equal("e-east", operation.Settings.EntranceUid);
            new OperationManager().LoadSettings(operation);
            Assert.Null(operation.Settings.SessionUid);
        }

        /// <summary>
        /// Lets the test insert an OperationInfo record directly.
        /// </summary>
        class Manager : OperationManager
        {
            public void Add(OperationInfo info) => Db.Insert(info);
        }

        [Fact]
        public void DeleteOperationRemovesItsRecordAndFiles()
        {
            var manager = new Manager();
            var info = new OperationInfo(operation);
            manager.Add(info);
            operation.Dispose();
            Assert.NotNull(manager.GetOperation(operation.Uid));

            manager.DeleteOperation(info);
            Assert.Null(manager.GetOperation(operation.Uid));
            Assert.False(File.Exists(Operation.FormatFilename(operation.Uid)));
        }
    }
}
