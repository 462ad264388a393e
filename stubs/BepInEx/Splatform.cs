// Stand-in for Valheim's Splatform platform-identity types (not available here).
using System;

namespace Splatform
{
    public partial struct Platform : IEquatable<Platform>
    {
        public static readonly Platform None = new Platform("None");
        public static readonly Platform Steam = new Platform("Steam");

        private readonly string _name;

        public Platform(string name)
        {
            _name = name;
        }

        public bool IsValid => !string.IsNullOrEmpty(_name) && _name != "None";
        public override string ToString() => _name ?? "None";
        public bool Equals(Platform other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is Platform other && Equals(other);
        public override int GetHashCode() => ToString().GetHashCode();
        public static bool operator ==(Platform a, Platform b) => a.Equals(b);
        public static bool operator !=(Platform a, Platform b) => !a.Equals(b);
    }

    /// <summary>A user on a platform, written "Platform_id".</summary>
    public partial struct PlatformUserID : IEquatable<PlatformUserID>
    {
        public static readonly PlatformUserID None = new PlatformUserID(Platform.None, "");

        public Platform m_platform;
        public string m_userID;

        public PlatformUserID(Platform platform, string userID)
        {
            m_platform = platform;
            m_userID = userID ?? "";
        }

        /// <summary>Parses "Platform_id".</summary>
        public PlatformUserID(string platformUserID)
        {
            int sep = (platformUserID ?? "").IndexOf('_');
            m_platform = sep > 0 ? new Platform(platformUserID.Substring(0, sep)) : Platform.None;
            m_userID = sep > 0 ? platformUserID.Substring(sep + 1) : "";
        }

        public bool IsValid => m_platform.IsValid && !string.IsNullOrEmpty(m_userID);
        public override string ToString() => m_platform + "_" + (m_userID ?? "");
        public bool Equals(PlatformUserID other) => m_platform == other.m_platform && (m_userID ?? "") == (other.m_userID ?? "");
        public override bool Equals(object obj) => obj is PlatformUserID other && Equals(other);
        public override int GetHashCode() => ToString().GetHashCode();
        public static bool operator ==(PlatformUserID a, PlatformUserID b) => a.Equals(b);
        public static bool operator !=(PlatformUserID a, PlatformUserID b) => !a.Equals(b);
    }
}
