// Stand-in for Splatform's PlatformUserID: only the members the plugin calls. The text form is
// "Platform_UserID" (for example "Steam_0"), parsed by the constructor and given back by ToString.
using System;

namespace Splatform {
  public readonly struct PlatformUserID : IEquatable<PlatformUserID> {
    public readonly string m_platform;
    public readonly string m_userID;

    public PlatformUserID(string platformUserIDString) {
      string s = platformUserIDString ?? "";
      int cut = s.IndexOf('_');
      m_platform = cut > 0 ? s.Substring(0, cut) : "";
      m_userID = cut > 0 ? s.Substring(cut + 1) : s;
    }

    public bool IsValid => !string.IsNullOrEmpty(m_platform) && !string.IsNullOrEmpty(m_userID);

    public override string ToString() => m_platform + "_" + m_userID;
    public bool Equals(PlatformUserID other) => m_platform == other.m_platform && m_userID == other.m_userID;
    public override bool Equals(object obj) => obj is PlatformUserID other && Equals(other);
    public override int GetHashCode() => (m_platform ?? "").GetHashCode() ^ (m_userID ?? "").GetHashCode();
    public static bool operator ==(PlatformUserID a, PlatformUserID b) => a.Equals(b);
    public static bool operator !=(PlatformUserID a, PlatformUserID b) => !a.Equals(b);
  }
}
