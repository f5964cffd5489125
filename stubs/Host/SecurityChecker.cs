// Stand-in for the device's security state that Droid/SecurityChecker reads on Android: whether a
// PIN, pattern or password guards the lock screen, and whether storage is encrypted.
using Prirenix.Mobile;

namespace Prirenix.Host
{
    public class SecurityChecker : BaseSecurityChecker
    {
        public bool ScreenLock = true;
        public bool Encryption = true;

        public override bool IsScreenProtected => ScreenLock;

        public override bool IsEncryptionEnabled => Encryption;
    }
}
