namespace Prirenix.Mobile
{
  /// <summary>
  /// Defaults report full protection; platform subclasses override.
  /// </summary>
  public class BaseSecurityChecker
  {
    /// <summary>
    /// Gets a value indicating whether screenshots on Activities of this application are prevented
    /// </summary>
    public virtual bool IsScreenProtected { get { return true; } }

    /// <summary>
    /// Gets a value indicating whether SQLite database of this application is encypted with a password
    /// </summary>
    public virtual bool IsEncryptionEnabled { get { return true; } }

    /// <summary>
    /// Gets a value indicating whether this instance of application is secure
    /// </summary>
    public virtual bool IsSecure { get { return IsScreenProtected && IsEncryptionEnabled; } }
  }
}
