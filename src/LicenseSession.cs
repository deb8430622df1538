/*
 * Plain data holders for license handling: the session values kept for a running user, the fields
 * read out of a decoded key, and the outcome of an online check with its message and window flags.
 * None of them holds logic. DecodedLicenseKey is the only one with a constructor, which creates an
 * empty Macs list.
 */
using System.Collections.Generic;

namespace DomainBasedEMailScraper
{
    public sealed class LicenseSession
    {
        public string UserName { get; set; }
        public string Hwid { get; set; }
        public string KeyContent { get; set; }
        public string KeyRemark { get; set; }
        public string LockOptions { get; set; }
        public string KeyRid { get; set; }
        public string KeyExpireDate { get; set; }
        public int KeyVersion { get; set; }
        public string KeyFilePath { get; set; }
    }

    internal sealed class DecodedLicenseKey
    {
        public int KeyVersion { get; set; }
        public string UserName { get; set; }
        public string Remark { get; set; }
        public string PackageName { get; set; }
        public string LockOptions { get; set; }
        public string Mac { get; set; }
        /// <summary>
        /// The private setter and constructor keep Macs non-null; callers add entries rather than
        /// replace the list.
        /// </summary>
        public List<string> Macs { get; private set; }
        public string Cpu { get; set; }
        public string HardDisk { get; set; }
        public string ExpireDate { get; set; }
        public string Rid { get; set; }

        public DecodedLicenseKey()
        {
            Macs = new List<string>();
        }
    }

    internal sealed class OnlineAuthResult
    {
        public bool AuthenticationPassed { get; set; }
        public bool ShouldCloseApplication { get; set; }
        public string MessageText { get; set; }
        public string MessageCaption { get; set; }
        public string OpenUrl { get; set; }
        public bool PromptOpenUrl { get; set; }
        public bool HideWindowBeforeMessage { get; set; }
    }
}
