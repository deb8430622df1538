/*
 * Holds the application's licensing state and talks to the update server. A startup call always
 * installs a fixed trial session, and a background task then contacts the update server, which can
 * let the app run, show a message, offer an update link or close the process. Helpers build a
 * hardware identifier from network adapter addresses, CPU identification output and the C: volume
 * serial. Key files are read as a header/footer-wrapped Base64 block, unmasked with two XOR passes
 * and parsed as Name=Value lines, then checked against locally hashed hardware values, an expiry
 * date and a blocked ID kept in the registry. SyncRoot serializes session creation, HWID caching
 * and the whole online check; the cached HWID and local hashes are filled on first use and reused
 * while non-empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DomainBasedEMailScraper
{
    public static class LicenseManager
    {
        /// <summary>
        /// Serves three purposes: its ASCII bytes are the XOR key for key-file payloads, a decoded
        /// key must carry exactly this text in its PackageName field, and the segment after its
        /// last '.' names the registry subkey and the key file.
        /// </summary>
        private const string PackageName = "com.quamevo.DomainBasedEMailScraper";
        private const string OnlineUpdateVersion = "v1.1";
        /// <summary>
        /// Placeholders are, in order, the random token, the version string, the user name and the
        /// HWID; each is URL-escaped before substitution.
        /// </summary>
        private const string OnlineUpdateUrlFormat = "https://update.quamevo.com/domain_based_email_scraper/update.php?token={0}&ver={1}&user={2}&hwid={3}";
        /// <summary>
        /// Expected weighted character sum of OnlineUpdateUrlFormat as computed by
        /// ComputeAssertValue; ValidateOnlineAuthorization refuses to contact the server when the
        /// two differ, so any edit to the format string needs this constant recomputed.
        /// </summary>
        private const int OnlineUpdateUrlAssertValue = 515937;
        /// <summary>
        /// Footers use six leading dashes where headers use five; ExtractWrappedBlock matches these
        /// markers ordinally, so they must be reproduced exactly.
        /// </summary>
        private const string HwidHeader = "-----BEGIN QUAMEVO HWID-----";
        private const string HwidFooter = "------END QUAMEVO HWID------";
        private const string KeyHeader = "-----BEGIN QUAMEVO KEY-----";
        private const string KeyFooter = "------END QUAMEVO KEY------";
        /// <summary>
        /// Holds a single blocked RID under HKCU\Software\&lt;short name&gt;; WriteBlockedRid
        /// overwrites it, so only the most recently blocked RID is remembered.
        /// </summary>
        private const string RegistryValueName = "Ex_RID";
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Full wrapped HWID text, built once under SyncRoot and returned unchanged afterwards.
        /// </summary>
        private static string _cachedHwid;
        /// <summary>
        /// Uppercase MD5 hex of the local CPU identifier and volume serial, compared against the
        /// raw values carried in a key.
        /// </summary>
        private static string _localCpuMd5;
        private static string _localHardDiskMd5;
        /// <summary>
        /// Null means not yet computed; an empty list means no usable adapter was found, which
        /// makes IsMacMatch fail.
        /// </summary>
        private static List<string> _localMacMd5s;

        /// <summary>
        /// Null until EnsureStartupLicense runs; ValidateOnlineAuthorization reports a failure (and
        /// the app closes) while it is still null.
        /// </summary>
        public static LicenseSession CurrentSession
        {
            get;
            private set;
        }

        /// <summary>
        /// Lets callers compare the live sum of the URL format with
        /// GetOnlineUpdateUrlAssertExpectedValue without touching private members.
        /// </summary>
        public static int GetOnlineUpdateUrlAssertValue()
        {
            return ComputeAssertValue(OnlineUpdateUrlFormat);
        }

        public static int GetOnlineUpdateUrlAssertExpectedValue()
        {
            return OnlineUpdateUrlAssertValue;
        }

        public static string GetOnlineUpdateVersion()
        {
            return OnlineUpdateVersion;
        }

        public static bool IsTryVersionBuild()
        {
            return true;
        }

        /// <summary>
        /// Replaces CurrentSession with a fixed trial session on every call and returns true; owner
        /// is not consulted. It has to run before StartOnlineValidation, because the online check
        /// fails on a null session.
        /// </summary>
        public static bool EnsureStartupLicense(IWin32Window owner)
        {
            lock (SyncRoot)
            {
                // These "Trial" values are what the online URL sends as user and hwid.
                CurrentSession = new LicenseSession
                {
                    UserName = "Trial",
                    Hwid = "Trial",
                    KeyContent = "Trial",
                    KeyRemark = string.Empty,
                    LockOptions = string.Empty,
                    KeyRid = string.Empty,
                    KeyExpireDate = string.Empty,
                    KeyVersion = 0,
                    KeyFilePath = string.Empty
                };
                return true;
            }
        }

        /// <summary>
        /// Takes the lock and returns true without checking the session.
        /// </summary>
        public static bool EnsureRuntimeLicense(IWin32Window owner)
        {
            lock (SyncRoot)
            {
                return true;
            }
        }

        public static string GetDisplayTitleSuffix()
        {
            lock (SyncRoot)
            {
                return " - Trial";
            }
        }

        /// <summary>
        /// Runs the server check on a thread-pool task and marshals its result back to the form's
        /// UI thread; a null owner means no check is started at all.
        /// </summary>
        public static void StartOnlineValidation(Form owner)
        {
            if (owner == null)
            {
                return;
            }

            System.Threading.Tasks.Task.Run(delegate
            {
                // The call holds SyncRoot for the whole HTTP request, up to the 15-second timeout,
                // so other locked members such as GetFullHardwareId wait until it finishes.
                OnlineAuthResult result = ValidateOnlineAuthorization();
                if (result == null)
                {
                    return;
                }

                try
                {
                    // When the form is already disposed or has no handle yet, the result is
                    // dropped, including failure results, so the application keeps running in that
                    // case.
                    if (!owner.IsDisposed && owner.IsHandleCreated)
                    {
                        // MessageBox, Hide and Close must run on the thread that owns the form,
                        // hence BeginInvoke rather than a direct call from the worker task.
                        owner.BeginInvoke((Action)delegate
                        {
                            ApplyOnlineAuthResult(owner, result);
                        });
                    }
                }
                catch
                {
                    // ignore UI thread marshal exceptions
                }
            });
        }

        /// <summary>
        /// Builds the text lines, pads them, XORs the bytes with a fixed ASCII key, Base64-encodes
        /// the result and wraps it between the HWID markers. The result is cached under SyncRoot,
        /// so later hardware changes are not picked up within the same process.
        /// </summary>
        public static string GetFullHardwareId()
        {
            lock (SyncRoot)
            {
                if (!string.IsNullOrWhiteSpace(_cachedHwid))
                {
                    return _cachedHwid;
                }

                string primaryMac;
                List<string> macs = GetAllMacAddresses(out primaryMac);
                string cpu = GetCpuIdentifier();
                string diskSerial = GetSystemDriveSerial();
                // Produces lines such as "MAC=00-1A-2B-3C-4D-5E", "MACS=<addresses joined by |>",
                // "CPU=<32 hex digits>" and "HardDisk=XXXX-XXXX"; MAC and HardDisk are empty when
                // no adapter qualifies or the volume query fails.
                string content = string.Format("MAC={0}\r\nMACS={1}\r\nCPU={2}\r\nHardDisk={3}\r\n", primaryMac, string.Join("|", macs.ToArray()), cpu, diskSerial);
                // The padding makes the byte count a multiple of 3, so the Base64 text carries no
                // '=' padding; byte values depend on the runtime's default encoding.
                byte[] plainBytes = XorWithKey(Encoding.Default.GetBytes(PadPayloadForMfc(content)), Encoding.ASCII.GetBytes("quamevo.com"));
                string base64 = Convert.ToBase64String(plainBytes);

                // WrapText ends every line, including the last, with CRLF, so the footer starts on
                // its own line without an extra separator.
                _cachedHwid = HwidHeader + "\r\n" + WrapText(base64, 31) + HwidFooter;
                return _cachedHwid;
            }
        }

        /// <summary>
        /// Checks run in a fixed order: decode, required fields, blocked RID, MAC, CPU and disk
        /// locks, then expiry. The first failure decides status, and any format problem leaves the
        /// initial InvalidKeyFile.
        /// </summary>
        private static bool TryValidateKeyContent(string keyContent, out LicenseSession session, out LicenseCheckStatus status)
        {
            session = null;
            status = LicenseCheckStatus.InvalidKeyFile;

            if (string.IsNullOrWhiteSpace(keyContent))
            {
                return false;
            }

            DecodedLicenseKey decoded;
            if (!TryDecodeKeyFile(keyContent, out decoded))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(decoded.UserName) || string.IsNullOrWhiteSpace(decoded.Rid))
            {
                return false;
            }

            // Must run before IsMacMatch and IsLocalHashMatch, which read the cached hash fields.
            EnsureLocalHashes();

            // Checked before the hardware locks, so a blocked RID is reported as Expired on any
            // machine.
            if (IsRidBlocked(decoded.Rid))
            {
                status = LicenseCheckStatus.Expired;
                return false;
            }

            // The lock letters are "m", "c" and "h"; a key with KeyVersion 0 is checked against
            // all three.
            if (ShouldCheckLock(decoded.KeyVersion, decoded.LockOptions, "m") && !IsMacMatch(decoded))
            {
                status = LicenseCheckStatus.MacMismatch;
                return false;
            }

            if (ShouldCheckLock(decoded.KeyVersion, decoded.LockOptions, "c") && !IsLocalHashMatch(decoded.Cpu, _localCpuMd5))
            {
                status = LicenseCheckStatus.CpuMismatch;
                return false;
            }

            if (ShouldCheckLock(decoded.KeyVersion, decoded.LockOptions, "h") && !IsLocalHashMatch(decoded.HardDisk, _localHardDiskMd5))
            {
                status = LicenseCheckStatus.HardDiskMismatch;
                return false;
            }

            // An empty ExpireDate means no expiry; a present but unparsable one makes the key
            // invalid rather than unlimited.
            if (!string.IsNullOrWhiteSpace(decoded.ExpireDate))
            {
                DateTime expireDate;
                if (!TryParseExpireDate(decoded.ExpireDate, out expireDate))
                {
                    return false;
                }

                // expireDate is 23:59:59 local time on the stated day, compared with the local
                // clock; once it passes, the RID is stored so later checks fail at the
                // IsRidBlocked step even if the clock is set back.
                if (DateTime.Now > expireDate)
                {
                    WriteBlockedRid(decoded.Rid);
                    status = LicenseCheckStatus.Expired;
                    return false;
                }
            }

            // KeyFilePath is not set here; Hwid comes from GetFullHardwareId, which takes
            // SyncRoot.
            session = new LicenseSession
            {
                UserName = decoded.UserName,
                Hwid = GetFullHardwareId(),
                KeyContent = keyContent,
                KeyRemark = decoded.Remark,
                LockOptions = decoded.LockOptions,
                KeyRid = decoded.Rid,
                KeyExpireDate = decoded.ExpireDate,
                KeyVersion = decoded.KeyVersion
            };

            status = LicenseCheckStatus.Valid;
            return true;
        }

        /// <summary>
        /// A session without a remark needs no passcode. Otherwise the entered text must hash to
        /// the same MD5 as the remark, so it must equal the remark exactly, including letter case.
        /// Only the hex comparison ignores case. A cancelled dialog returns false without a
        /// message.
        /// </summary>
        private static bool ValidatePasscode(IWin32Window owner, LicenseSession session)
        {
            if (session == null || string.IsNullOrWhiteSpace(session.KeyRemark))
            {
                return true;
            }

            string expectedHash = ComputeMd5Upper(session.KeyRemark);
            using (PasscodeForm dialog = new PasscodeForm())
            {
                if (dialog.ShowDialog(owner) != DialogResult.OK)
                {
                    return false;
                }

                string actualHash = ComputeMd5Upper(dialog.Passcode);
                if (!string.Equals(expectedHash, actualHash, StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show(owner, "Wrong passcode!\r\n\r\nIf you forgot it, please contact the software vendor.", "License Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Sends a random token with user and HWID, checks the server's 8-character reply derived
        /// from that token, and then acts on the command on the response's first line. Any
        /// exception, such as a timeout or an HTTP error status, becomes the standard failure
        /// result, which closes the application.
        /// </summary>
        private static OnlineAuthResult ValidateOnlineAuthorization()
        {
            lock (SyncRoot)
            {
                try
                {
                    if (CurrentSession == null)
                    {
                        return CreateAuthenticationFailedResult();
                    }

                    // Integrity guard on the URL format; see OnlineUpdateUrlAssertValue.
                    if (ComputeAssertValue(OnlineUpdateUrlFormat) != OnlineUpdateUrlAssertValue)
                    {
                        return CreateAuthenticationFailedResult();
                    }

                    // 16 characters from a cryptographic generator; IsOnlineTokenValid later
                    // checks the server's echo against this value.
                    string localToken = GetRandomToken(16);
                    string url = string.Format(OnlineUpdateUrlFormat,
                        UrlEncodeUtf8(localToken),
                        UrlEncodeUtf8(OnlineUpdateVersion),
                        UrlEncodeUtf8(CurrentSession.UserName ?? string.Empty),
                        UrlEncodeUtf8(CurrentSession.Hwid ?? string.Empty));

                    string response = ExecuteHttpGet(url);
                    // TrimStart with an empty array trims whitespace, so a leading blank line
                    // cannot displace the command line.
                    response = (response ?? string.Empty).TrimStart(new char[0]);

                    string token = GetFieldValue(response, "token");
                    if (!IsOnlineTokenValid(localToken, token))
                    {
                        return CreateAuthenticationFailedResult();
                    }

                    // The command is the text before the first CRLF; the fields read by
                    // GetFieldValue follow as Name=Value lines.
                    string command = GetCommandText(response);
                    // ForceClose closes the app even when it carries no text; AuthenticationPassed
                    // stays true, so ApplyOnlineAuthResult shows a message only when text is
                    // present.
                    if (string.Equals(command, "ForceClose", StringComparison.OrdinalIgnoreCase))
                    {
                        string message = DecodeMessageText(GetFieldValue(response, "text"));
                        if (string.IsNullOrWhiteSpace(message))
                        {
                            return new OnlineAuthResult
                            {
                                AuthenticationPassed = true,
                                ShouldCloseApplication = true
                            };
                        }

                        return new OnlineAuthResult
                        {
                            AuthenticationPassed = true,
                            ShouldCloseApplication = true,
                            HideWindowBeforeMessage = true,
                            MessageCaption = "Message",
                            MessageText = message
                        };
                    }

                    if (string.Equals(command, "NewVerTip", StringComparison.OrdinalIgnoreCase))
                    {
                        string text = DecodeMessageText(GetFieldValue(response, "text"));
                        string urlValue = GetFieldValue(response, "url");
                        // Any non-zero integer requests a close after the tip; a missing or
                        // non-numeric value parses to 0 and leaves the app open.
                        bool closeAfterTip = ToInt(GetFieldValue(response, "forceclose")) != 0;
                        return new OnlineAuthResult
                        {
                            AuthenticationPassed = true,
                            ShouldCloseApplication = closeAfterTip,
                            HideWindowBeforeMessage = closeAfterTip,
                            MessageCaption = "Update",
                            MessageText = text,
                            OpenUrl = urlValue,
                            PromptOpenUrl = !string.IsNullOrWhiteSpace(urlValue)
                        };
                    }

                    DateTime expireDate;
                    DateTime currentServerTime;
                    // The server-side expiry check applies only when the session has a date, it
                    // parses as yyyyMMdd, and server_time parses under the current culture; if any
                    // step fails, the check is skipped and the result passes.
                    if (!string.IsNullOrWhiteSpace(CurrentSession.KeyExpireDate) &&
                        TryParseExpireDate(CurrentSession.KeyExpireDate, out expireDate) &&
                        DateTime.TryParse(GetFieldValue(response, "server_time"), out currentServerTime) &&
                        expireDate < currentServerTime)
                    {
                        // Blocking the RID here makes a later TryValidateKeyContent report Expired
                        // for the same key even offline.
                        WriteBlockedRid(CurrentSession.KeyRid);
                        return new OnlineAuthResult
                        {
                            AuthenticationPassed = true,
                            ShouldCloseApplication = true,
                            HideWindowBeforeMessage = true,
                            MessageCaption = "Authentication Failed",
                            MessageText = "License has expired."
                        };
                    }

                    // No recognized command and no expiry: the app keeps running silently.
                    return new OnlineAuthResult
                    {
                        AuthenticationPassed = true
                    };
                }
                catch
                {
                    return CreateAuthenticationFailedResult();
                }
            }
        }

        /// <summary>
        /// A failed result always ends in a message and a forced close. A passed result optionally
        /// shows its text, either as a Yes/No prompt that may open OpenUrl or as a plain notice,
        /// and then closes if ShouldCloseApplication is set.
        /// </summary>
        private static void ApplyOnlineAuthResult(Form owner, OnlineAuthResult result)
        {
            if (owner == null || owner.IsDisposed || result == null)
            {
                return;
            }

            if (!result.AuthenticationPassed)
            {
                // Hiding first leaves only the message box visible before the process ends.
                if (result.HideWindowBeforeMessage)
                {
                    owner.Hide();
                }
                // A null or empty MessageText still shows an empty box before closing.
                MessageBox.Show(owner, result.MessageText, string.IsNullOrWhiteSpace(result.MessageCaption) ? "Authentication Failed" : result.MessageCaption, MessageBoxButtons.OK, MessageBoxIcon.Information);
                ForceCloseApplication(owner);
                return;
            }

            if (!string.IsNullOrWhiteSpace(result.MessageText))
            {
                if (result.HideWindowBeforeMessage)
                {
                    owner.Hide();
                }
                // The Yes/No form is used only when the server supplied a non-blank url.
                if (result.PromptOpenUrl)
                {
                    if (MessageBox.Show(owner, result.MessageText, result.MessageCaption ?? "Update", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    {
                        TryOpenUrl(result.OpenUrl);
                    }
                }
                else
                {
                    MessageBox.Show(owner, result.MessageText, result.MessageCaption ?? "Message", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }

            if (result.ShouldCloseApplication)
            {
                ForceCloseApplication(owner);
            }
        }

        /// <summary>
        /// Close lets the form run its closing logic; Environment.Exit(0) then ends the process
        /// even if a FormClosing handler cancelled the close or other threads keep running.
        /// </summary>
        private static void ForceCloseApplication(Form owner)
        {
            try
            {
                if (owner != null && !owner.IsDisposed)
                {
                    owner.Close();
                }
            }
            catch
            {
            }

            Application.Exit();
            Environment.Exit(0);
        }

        /// <summary>
        /// Opens the URL only when it parses as an absolute http or https URI; other schemes,
        /// relative text and launch errors are ignored without notice.
        /// </summary>
        private static void TryOpenUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }

            Uri uri;
            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri) ||
                (!string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
                 !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            try
            {
                System.Diagnostics.Process.Start(uri.AbsoluteUri);
            }
            catch
            {
                // ignore browser launch failures
            }
        }

        /// <summary>
        /// Shared result for every network, token or integrity failure; it hides the window, shows
        /// a fixed message and closes the app.
        /// </summary>
        private static OnlineAuthResult CreateAuthenticationFailedResult()
        {
            return new OnlineAuthResult
            {
                AuthenticationPassed = false,
                ShouldCloseApplication = true,
                HideWindowBeforeMessage = true,
                MessageCaption = "Authentication Failed",
                MessageText = "Authentication failed!\r\nPlease check your network connection or contact the software vendor from https://www.quamevo.com/"
            };
        }

        /// <summary>
        /// Maps each status to a message; hardware mismatches and a missing key file also show the
        /// HWID, so it can be sent to obtain a matching key.
        /// </summary>
        private static void HandleLicenseFailure(IWin32Window owner, LicenseCheckStatus status, string keyFilePath)
        {
            switch (status)
            {
                case LicenseCheckStatus.Expired:
                    MessageBox.Show(owner, "License has expired.", "License Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    break;
                case LicenseCheckStatus.MacMismatch:
                case LicenseCheckStatus.CpuMismatch:
                case LicenseCheckStatus.HardDiskMismatch:
                    ShowHardwareIdMessage(owner, "License key is not valid for this system.");
                    break;
                case LicenseCheckStatus.MissingKeyFile:
                    ShowHardwareIdMessage(owner, string.Format("License key file \"{0}\" is missing.", Path.GetFileName(keyFilePath)));
                    break;
                default:
                    MessageBox.Show(owner, "The license key file is invalid.", "License Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    break;
            }
        }

        /// <summary>
        /// The HWID is shown in the message as well, so the user still gets it when the clipboard
        /// call throws, for example on a non-STA thread.
        /// </summary>
        private static void ShowHardwareIdMessage(IWin32Window owner, string message)
        {
            string hwid = GetFullHardwareId();
            try
            {
                Clipboard.SetText(hwid);
            }
            catch
            {
                // ignore clipboard failures
            }

            MessageBox.Show(owner, message + "\r\n\r\nThe HWID is shown below and has been copied to the clipboard:\r\n\r\n" + hwid, "License Error", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Each field is recomputed only while empty, so a hash that stays empty is retried on the
        /// next call. The raw strings are formatted the same way as in GetFullHardwareId, so values
        /// taken from an HWID hash to the same results. This method takes no lock.
        /// </summary>
        private static void EnsureLocalHashes()
        {
            if (string.IsNullOrWhiteSpace(_localCpuMd5))
            {
                _localCpuMd5 = ComputeMd5Upper(GetCpuIdentifier());
            }

            if (string.IsNullOrWhiteSpace(_localHardDiskMd5))
            {
                _localHardDiskMd5 = ComputeMd5Upper(GetSystemDriveSerial());
            }

            if (_localMacMd5s == null)
            {
                string primaryMac;
                List<string> macs = GetAllMacAddresses(out primaryMac);
                _localMacMd5s = new List<string>();
                foreach (string mac in macs)
                {
                    _localMacMd5s.Add(ComputeMd5Upper(mac));
                }
            }
        }

        /// <summary>
        /// Succeeds when the key's MAC, or any entry of its MACS list, hashes to the hash of any
        /// current adapter. For example, a key whose MAC is a removed adapter still matches when
        /// MACS lists an adapter that is still present.
        /// </summary>
        private static bool IsMacMatch(DecodedLicenseKey decoded)
        {
            if (string.IsNullOrWhiteSpace(decoded.Mac) || _localMacMd5s == null || _localMacMd5s.Count == 0)
            {
                return false;
            }

            string expected = ComputeMd5Upper(decoded.Mac);
            foreach (string localMac in _localMacMd5s)
            {
                if (string.Equals(localMac, expected, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            foreach (string rawMac in decoded.Macs)
            {
                string hashed = ComputeMd5Upper(rawMac);
                foreach (string localMac in _localMacMd5s)
                {
                    if (string.Equals(localMac, hashed, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// An empty value on either side never matches, so a CPU or disk lock fails when the key
        /// lacks the field or the local query returned nothing.
        /// </summary>
        private static bool IsLocalHashMatch(string rawValue, string localHash)
        {
            if (string.IsNullOrWhiteSpace(rawValue) || string.IsNullOrWhiteSpace(localHash))
            {
                return false;
            }

            return string.Equals(ComputeMd5Upper(rawValue), localHash, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The decoded bytes are a 12-byte prefix followed by the payload. Each payload byte i is
        /// XORed with PackageName byte i modulo its length and with prefix byte i modulo 12. For
        /// instance, payload byte 13 uses prefix byte 1. The result must end in a NUL byte and
        /// carry the expected PackageName line.
        /// </summary>
        private static bool TryDecodeKeyFile(string keyContent, out DecodedLicenseKey decoded)
        {
            decoded = null;
            string wrapped = ExtractWrappedBlock(keyContent, KeyHeader, KeyFooter);
            if (string.IsNullOrWhiteSpace(wrapped))
            {
                return false;
            }

            byte[] armored;
            try
            {
                armored = Convert.FromBase64String(wrapped);
            }
            catch
            {
                return false;
            }

            // At least one payload byte is required beyond the 12-byte prefix.
            if (armored.Length <= 12)
            {
                return false;
            }

            int payloadLength = armored.Length - 12;
            byte[] payload = new byte[payloadLength];
            Array.Copy(armored, 12, payload, 0, payloadLength);

            byte[] keyBytes = Encoding.ASCII.GetBytes(PackageName);
            for (int i = 0; i < payload.Length; i++)
            {
                payload[i] ^= keyBytes[i % keyBytes.Length];
                payload[i] ^= armored[i % 12];
            }

            // A final zero byte is required; unmasking with the wrong data or a truncated block is
            // unlikely to produce it.
            if (payload.Length == 0 || payload[payload.Length - 1] != 0)
            {
                return false;
            }

            string content = Encoding.UTF8.GetString(payload);
            // Anything after the first NUL, including the required trailing one, is discarded
            // before parsing.
            int nullIndex = content.IndexOf('\0');
            if (nullIndex >= 0)
            {
                content = content.Substring(0, nullIndex);
            }

            string packageName = GetFieldValue(content, "PackageName");
            if (!string.Equals(packageName, PackageName, StringComparison.Ordinal))
            {
                return false;
            }

            decoded = new DecodedLicenseKey
            {
                PackageName = packageName,
                KeyVersion = ToInt(GetFieldValue(content, "KeyVer")),
                UserName = GetFieldValue(content, "UserName"),
                Remark = GetFieldValue(content, "Remark"),
                LockOptions = GetFieldValue(content, "LockOptions"),
                Mac = GetFieldValue(content, "MAC"),
                Cpu = GetFieldValue(content, "CPU"),
                HardDisk = GetFieldValue(content, "HardDisk"),
                ExpireDate = GetFieldValue(content, "ExpireDate"),
                Rid = GetFieldValue(content, "RID")
            };

            // Empty entries and surrounding spaces are dropped, so "A||B " yields A and B.
            string macs = GetFieldValue(content, "MACS");
            if (!string.IsNullOrWhiteSpace(macs))
            {
                string[] parts = macs.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string part in parts)
                {
                    string normalized = part.Trim();
                    if (normalized.Length > 0)
                    {
                        decoded.Macs.Add(normalized);
                    }
                }
            }

            // On this false path decoded is already populated, although callers should treat it as
            // invalid.
            return !string.IsNullOrWhiteSpace(decoded.UserName) && !string.IsNullOrWhiteSpace(decoded.Mac) && !string.IsNullOrWhiteSpace(decoded.Rid);
        }

        /// <summary>
        /// KeyVersion 0 means every lock applies. Otherwise LockOptions is split on '+' and
        /// compared case-insensitively: "m+c" enables the MAC and CPU checks but not the disk. A
        /// non-zero version with empty options enables none.
        /// </summary>
        private static bool ShouldCheckLock(int keyVersion, string lockOptions, string option)
        {
            if (keyVersion == 0)
            {
                return true;
            }

            if (string.IsNullOrWhiteSpace(lockOptions))
            {
                return false;
            }

            string[] values = lockOptions.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string value in values)
            {
                if (string.Equals(value.Trim(), option, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Expects exactly eight characters: four year digits, two month digits, two day digits.
        /// Non-numeric parts parse to 0 and are rejected, and an impossible month or day such as 13
        /// makes the DateTime constructor throw, which also returns false.
        /// </summary>
        private static bool TryParseExpireDate(string value, out DateTime result)
        {
            result = DateTime.MinValue;
            if (string.IsNullOrWhiteSpace(value) || value.Length != 8)
            {
                return false;
            }

            int year = ToInt(value.Substring(0, 4));
            int month = ToInt(value.Substring(4, 2));
            int day = ToInt(value.Substring(6, 2));
            if (year <= 0 || month <= 0 || day <= 0)
            {
                return false;
            }

            try
            {
                result = new DateTime(year, month, day, 23, 59, 59);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true only when the stored value exactly equals rid (ordinal, case-sensitive); a
        /// missing key or value means not blocked.
        /// </summary>
        private static bool IsRidBlocked(string rid)
        {
            if (string.IsNullOrWhiteSpace(rid))
            {
                return false;
            }

            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(GetRegistryPath(), false))
            {
                if (key == null)
                {
                    return false;
                }

                object value = key.GetValue(RegistryValueName);
                return value != null && string.Equals(Convert.ToString(value), rid, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// CreateSubKey opens the subkey or creates it when absent; the single stored value is
        /// replaced each time.
        /// </summary>
        private static void WriteBlockedRid(string rid)
        {
            if (string.IsNullOrWhiteSpace(rid))
            {
                return;
            }

            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(GetRegistryPath()))
            {
                if (key != null)
                {
                    key.SetValue(RegistryValueName, rid, RegistryValueKind.String);
                }
            }
        }

        private static string GetRegistryPath()
        {
            return "Software\\" + GetShortSoftwareName();
        }

        /// <summary>
        /// Text after the last '.' of PackageName, or the whole name when it contains no dot.
        /// </summary>
        private static string GetShortSoftwareName()
        {
            int index = PackageName.LastIndexOf('.');
            return index >= 0 ? PackageName.Substring(index + 1) : PackageName;
        }

        /// <summary>
        /// The key file sits in the application's base directory as &lt;short name&gt;.key.
        /// </summary>
        private static string GetDefaultKeyFilePath()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, GetShortSoftwareName() + ".key");
        }

        /// <summary>
        /// Returns the remainder of the first line that starts with "name=", matched
        /// case-insensitively, or empty when none matches. The '=' in the prefix keeps a "MAC"
        /// lookup from hitting the "MACS=" line. Values are not trimmed.
        /// </summary>
        private static string GetFieldValue(string content, string name)
        {
            if (string.IsNullOrEmpty(content) || string.IsNullOrEmpty(name))
            {
                return string.Empty;
            }

            string[] lines = content.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            string prefix = name + "=";
            foreach (string line in lines)
            {
                if (line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(prefix.Length);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Takes the text between the first header and the first footer after it, and strips
        /// spaces, tabs and line breaks so the wrapped Base64 decodes as one string. A missing
        /// marker gives an empty string.
        /// </summary>
        private static string ExtractWrappedBlock(string content, string header, string footer)
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                return string.Empty;
            }

            int start = content.IndexOf(header, StringComparison.Ordinal);
            if (start < 0)
            {
                return string.Empty;
            }

            start += header.Length;
            int end = content.IndexOf(footer, start, StringComparison.Ordinal);
            if (end < 0)
            {
                return string.Empty;
            }

            string value = content.Substring(start, end - start);
            return value.Replace(" ", string.Empty).Replace("\t", string.Empty).Replace("\r", string.Empty).Replace("\n", string.Empty).Trim();
        }

        /// <summary>
        /// Appends a NUL and then enough spaces to make the byte count a multiple of 3. For
        /// example, 10 bytes plus NUL gives 11, 11 % 3 = 2, so one space is added for 12 bytes,
        /// which Base64 turns into 16 characters with no '='.
        /// </summary>
        private static string PadPayloadForMfc(string payload)
        {
            int length = Encoding.Default.GetBytes(payload + "\0").Length;
            int mod = length % 3;
            if (mod == 0)
            {
                return payload + "\0";
            }

            return payload + "\0" + new string(' ', 3 - mod);
        }

        /// <summary>
        /// Splits into width-sized chunks, each followed by CRLF: 70 characters at width 31 become
        /// lines of 31, 31 and 8.
        /// </summary>
        private static string WrapText(string text, int width)
        {
            if (string.IsNullOrEmpty(text) || width <= 0)
            {
                return text ?? string.Empty;
            }

            StringBuilder builder = new StringBuilder();
            for (int index = 0; index < text.Length; index += width)
            {
                int length = Math.Min(width, text.Length - index);
                builder.Append(text.Substring(index, length));
                builder.Append("\r\n");
            }

            return builder.ToString();
        }

        /// <summary>
        /// Repeats the key cyclically over data; key must be non-empty, because index % 0 throws
        /// DivideByZeroException.
        /// </summary>
        private static byte[] XorWithKey(byte[] data, byte[] key)
        {
            byte[] result = new byte[data.Length];
            for (int index = 0; index < data.Length; index++)
            {
                result[index] = (byte)(data[index] ^ key[index % key.Length]);
            }

            return result;
        }

        /// <summary>
        /// Null is hashed as empty text; the input is encoded with the runtime default encoding,
        /// and the output is always 32 uppercase hex digits.
        /// </summary>
        private static string ComputeMd5Upper(string text)
        {
            if (text == null)
            {
                text = string.Empty;
            }

            using (MD5 md5 = MD5.Create())
            {
                byte[] inputBytes = Encoding.Default.GetBytes(text);
                byte[] hashBytes = md5.ComputeHash(inputBytes);
                StringBuilder builder = new StringBuilder(hashBytes.Length * 2);
                for (int index = 0; index < hashBytes.Length; index++)
                {
                    builder.Append(hashBytes[index].ToString("X2"));
                }

                return builder.ToString();
            }
        }

        /// <summary>
        /// Returns 0 for null, empty or non-numeric text, so callers cannot tell a literal 0 from a
        /// parse failure.
        /// </summary>
        private static int ToInt(string value)
        {
            int result;
            return int.TryParse(value, out result) ? result : 0;
        }

        /// <summary>
        /// Only CRLF counts as a line end, so a response using bare LF line breaks yields the whole
        /// text and matches no command.
        /// </summary>
        private static string GetCommandText(string content)
        {
            string text = (content ?? string.Empty).TrimEnd(new char[0]);
            if (text.Length == 0)
            {
                return string.Empty;
            }

            int separator = text.IndexOf("\r\n", StringComparison.Ordinal);
            return separator >= 0 ? text.Substring(0, separator) : text;
        }

        /// <summary>
        /// The server encodes line breaks inside a single field as "#newline#"; they are restored
        /// to CRLF for display.
        /// </summary>
        private static string DecodeMessageText(string text)
        {
            return (text ?? string.Empty).Replace("#newline#", "\r\n");
        }

        /// <summary>
        /// The server reply must be exactly 8 characters, where character k equals, ignoring case,
        /// the MD5 hex digit of the local token at positions[k]. For example, the first reply
        /// character must match hex digit 5.
        /// </summary>
        private static bool IsOnlineTokenValid(string token, string tokenResult)
        {
            string tokenMd5 = ComputeMd5Upper(token ?? string.Empty);
            if (tokenMd5.Length != 32 || string.IsNullOrWhiteSpace(tokenResult) || tokenResult.Length != 8)
            {
                return false;
            }

            for (int index = 0; index < positions.Length; index++)
            {
                if (char.ToUpperInvariant(tokenResult[index]) != char.ToUpperInvariant(tokenMd5[positions[index]]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Each character is picked by one random byte taken modulo the length of chars.
        /// </summary>
        private static string GetRandomToken(int length)
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ01234567890";
            StringBuilder builder = new StringBuilder(length);
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                byte[] buffer = new byte[1];
                for (int index = 0; index < length; index++)
                {
                    random.GetBytes(buffer);
                    builder.Append(chars[buffer[0] % chars.Length]);
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// EscapeDataString percent-encodes the UTF-8 bytes of reserved and non-ASCII characters.
        /// </summary>
        private static string UrlEncodeUtf8(string value)
        {
            return Uri.EscapeDataString(value ?? string.Empty);
        }

        /// <summary>
        /// Sums each character code times its 1-based position: "ab" gives 97*1 + 98*2 = 293.
        /// Arithmetic is unchecked, so a very long string would wrap around.
        /// </summary>
        private static int ComputeAssertValue(string text)
        {
            int sum = 0;
            string value = text ?? string.Empty;
            for (int index = 0; index < value.Length; index++)
            {
                sum += value[index] * (index + 1);
            }

            return sum;
        }

        /// <summary>
        /// GetResponse throws on timeouts and error status codes, which the caller turns into a
        /// failure. The body is decoded as UTF-8 when the Content-Type names it or the body itself
        /// contains a utf-8 charset declaration; otherwise the runtime default encoding is used.
        /// </summary>
        private static string ExecuteHttpGet(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            request.Timeout = 15000;
            request.UserAgent = "Mozilla/4.0 (compatible; MSIE 8.0; Windows NT 6.1; Trident/4.0)";
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (MemoryStream memory = new MemoryStream())
            {
                if (stream == null)
                {
                    return string.Empty;
                }

                stream.CopyTo(memory);
                byte[] responseBytes = memory.ToArray();
                string contentType = response.ContentType ?? string.Empty;
                bool useUtf8 = contentType.IndexOf("utf-8", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    contentType.IndexOf("utf8", StringComparison.OrdinalIgnoreCase) >= 0;

                if (!useUtf8)
                {
                    string asciiText = Encoding.ASCII.GetString(responseBytes);
                    useUtf8 = asciiText.IndexOf("charset=utf-8", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        asciiText.IndexOf("charset=\"utf-8\"", StringComparison.OrdinalIgnoreCase) >= 0;
                }

                return (useUtf8 ? Encoding.UTF8 : Encoding.Default).GetString(responseBytes);
            }
        }

        /// <summary>
        /// Always queries drive C:, whatever the system drive is, and formats the 32-bit serial as
        /// two 4-digit hex groups: 0x1234ABCD becomes "1234-ABCD". On failure it returns empty.
        /// </summary>
        private static string GetSystemDriveSerial()
        {
            uint serial;
            uint maximumComponentLength;
            uint fileSystemFlags;
            if (GetVolumeInformation("C:\\", null, 0, out serial, out maximumComponentLength, out fileSystemFlags, null, 0))
            {
                return string.Format("{0:X4}-{1:X4}", (serial >> 16) & 0xFFFF, serial & 0xFFFF);
            }

            return string.Empty;
        }

        /// <summary>
        /// Skips loopback interfaces, addresses shorter than 6 bytes and all-zero addresses, and
        /// removes duplicates. The first remaining address in the order the OS reports them becomes
        /// primaryMac, or empty when none remain.
        /// </summary>
        private static List<string> GetAllMacAddresses(out string primaryMac)
        {
            List<string> result = new List<string>();
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic == null || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }

                byte[] addressBytes = nic.GetPhysicalAddress().GetAddressBytes();
                if (addressBytes == null || addressBytes.Length < 6)
                {
                    continue;
                }

                bool empty = true;
                for (int index = 0; index < 6; index++)
                {
                    if (addressBytes[index] != 0)
                    {
                        empty = false;
                        break;
                    }
                }

                if (empty)
                {
                    continue;
                }

                string mac = string.Format("{0:X2}-{1:X2}-{2:X2}-{3:X2}-{4:X2}-{5:X2}", addressBytes[0], addressBytes[1], addressBytes[2], addressBytes[3], addressBytes[4], addressBytes[5]);
                if (!result.Contains(mac))
                {
                    result.Add(mac);
                }
            }

            primaryMac = result.Count > 0 ? result[0] : string.Empty;
            return result;
        }

        private static string GetCpuIdentifier()
        {
            int[] regs0 = ExecuteCpuid(0);
            int[] regs1 = ExecuteCpuid(1);
            // Concatenates elements 3 and 0 of the leaf-0 output and elements 3 and 2 of the
            // leaf-1 output as 8-digit hex each. When ExecuteCpuid fails, the result is 32 zeros.
            return string.Format("{0:X8}{1:X8}{2:X8}{3:X8}", regs0[3], regs0[0], regs1[3], regs1[2]);
        }

        /// <summary>
        /// Copies machine code for the current bitness into memory committed with
        /// execute/read/write protection (MEM_COMMIT | MEM_RESERVE, PAGE_EXECUTE_READWRITE), calls
        /// it with the leaf and a four-int output buffer, and reads the four ints back. Any failure
        /// yields four zeros, and the finally block releases both allocations.
        /// </summary>
        private static int[] ExecuteCpuid(int leaf)
        {
            IntPtr codePtr = IntPtr.Zero;
            IntPtr outputPtr = IntPtr.Zero;
            try
            {
                byte[] machineCode = IntPtr.Size == 8 ? GetCpuidCodeX64() : GetCpuidCodeX86();
                codePtr = VirtualAlloc(IntPtr.Zero, (UIntPtr)(ulong)machineCode.Length, 0x00001000u | 0x00002000u, 0x40u);
                if (codePtr == IntPtr.Zero)
                {
                    return new int[4];
                }

                System.Runtime.InteropServices.Marshal.Copy(machineCode, 0, codePtr, machineCode.Length);

                outputPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(sizeof(int) * 4);
                System.Runtime.InteropServices.Marshal.Copy(new int[] { 0, 0, 0, 0 }, 0, outputPtr, 4);

                CpuidDelegate cpuid = (CpuidDelegate)System.Runtime.InteropServices.Marshal.GetDelegateForFunctionPointer(codePtr, typeof(CpuidDelegate));
                cpuid(leaf, outputPtr);

                int[] values = new int[4];
                System.Runtime.InteropServices.Marshal.Copy(outputPtr, values, 0, 4);
                return values;
            }
            catch
            {
                return new int[4];
            }
            finally
            {
                if (outputPtr != IntPtr.Zero)
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(outputPtr);
                }

                if (codePtr != IntPtr.Zero)
                {
                    // A size of zero with MEM_RELEASE frees the whole region that VirtualAlloc
                    // reserved.
                    VirtualFree(codePtr, UIntPtr.Zero, 0x00008000u);
                }
            }
        }

        /// <summary>
        /// Selected when IntPtr.Size is 8; ExecuteCpuid copies these bytes into executable memory
        /// and calls them through CpuidDelegate.
        /// </summary>
        private static byte[] GetCpuidCodeX64()
        {
            return new byte[]
            {
                0x53, 0x49, 0x89, 0xD2, 0x8B, 0xC1, 0x33, 0xC9, 0x0F, 0xA2, 0x41, 0x89,
                0x02, 0x41, 0x89, 0x5A, 0x04, 0x41, 0x89, 0x4A, 0x08, 0x41, 0x89, 0x52,
                0x0C, 0x5B, 0xC3
            };
        }

        /// <summary>
        /// Selected in a 32-bit process; ExecuteCpuid calls these bytes through the StdCall
        /// CpuidDelegate.
        /// </summary>
        private static byte[] GetCpuidCodeX86()
        {
            return new byte[]
            {
                0x53, 0x57, 0x8B, 0x44, 0x24, 0x0C, 0x8B, 0x7C, 0x24, 0x10, 0x33, 0xC9,
                0x0F, 0xA2, 0x89, 0x07, 0x89, 0x5F, 0x04, 0x89, 0x4F, 0x08, 0x89, 0x57,
                0x0C, 0x5F, 0x5B, 0xC2, 0x08, 0x00
            };
        }

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr VirtualAlloc(IntPtr lpAddress, UIntPtr dwSize, uint flAllocationType, uint flProtect);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool VirtualFree(IntPtr lpAddress, UIntPtr dwSize, uint dwFreeType);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        private static extern bool GetVolumeInformation(
            string lpRootPathName,
            System.Text.StringBuilder lpVolumeNameBuffer,
            uint nVolumeNameSize,
            out uint lpVolumeSerialNumber,
            out uint lpMaximumComponentLength,
            out uint lpFileSystemFlags,
            System.Text.StringBuilder lpFileSystemNameBuffer,
            uint nFileSystemNameSize);

        /// <summary>
        /// The StdCall convention matters only for 32-bit processes, since x64 Windows has a single
        /// calling convention.
        /// </summary>
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.StdCall)]
        private delegate void CpuidDelegate(int leaf, IntPtr output);

        /// <summary>
        /// Eight indices into the 32-digit MD5 hex of the local token, all below 32; the count
        /// matches the 8-character reply that IsOnlineTokenValid requires.
        /// </summary>
        private static int[] positions = new int[] { 5, 7, 12, 1, 24, 28, 6, 19 };
    }
}
