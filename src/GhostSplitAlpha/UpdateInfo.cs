/*
 * Holds one update's version text and number, mandatory flag, build, channel, download URL, Sha256
 * value and notes; each string starts out empty.
 */
using System;

namespace GhostSplitAlpha
{
    internal sealed class UpdateInfo
    {
        public string Version = "";
        public int VersionNumber;
        public bool Mandatory;
        public string Build = "";
        public string Channel = "";
        public string DownloadUrl = "";
        public string Sha256 = "";
        public string Notes = "";
    }
}
