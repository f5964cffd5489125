/*
 * Reports device security to the shared base checker: whether the lock screen is secured and
 * whether storage is encrypted, each read on demand from Android system services through the
 * activity given at construction.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.App.Admin;
using Android.Content;

namespace Prirenix.Mobile.Droid
{
    public class SecurityChecker : BaseSecurityChecker
    {
		protected Activity activity;

        public SecurityChecker(Activity activity)
        {
			this.activity = activity;
        }

        public override bool IsScreenProtected
        {
            get
            {
				// True only when unlocking needs a PIN, pattern, password or SIM lock.
				var keyguardManager = (KeyguardManager)activity.GetSystemService(Context.KeyguardService);
				return keyguardManager.IsKeyguardSecure;
            }
        }

        public override bool IsEncryptionEnabled
        {
            get
            {
				// Any of these three active states counts as encrypted; every other status gives
				// false.
				List<EncryptionStatus> encryptionSettings = new List<EncryptionStatus>
                {
					EncryptionStatus.Active,
					EncryptionStatus.ActiveDefaultKey,
					EncryptionStatus.ActivePerUser
                };

				DevicePolicyManager dpm = (DevicePolicyManager)activity.GetSystemService(Context.DevicePolicyService);
				return encryptionSettings.Contains(dpm.StorageEncryptionStatus);
            }
        }
    }
}
