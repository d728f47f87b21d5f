/*
 * Holds one machine's licence record (hardware serials, OS serial, name, user, time zone, session
 * keys and version) and decides whether that record still fits the machine it runs on.
 * IsValidForRunning checks that enough hardware was captured, and IsExactlyMatch compares four
 * hardware serials strictly. CheckValidPC accepts a blank or matching server session key, or a
 * sync older than the limit; otherwise it needs three of five serials to match. Every serial
 * comparison is a substring test: the stored value must contain the current one.
 */
using System;
using System.Collections.Generic;

namespace LicenseAPI
{
    public class PCInfomation
    {
        public LicenseType Type { get; set; }
        public int ModuleNo { get; set; }
        public string Code { get; set; }
        public string Email { get; set; }

        public string BaseBoardSerial { get; set; }
        public string ProcessorID { get; set; }
        public string HDDSerial { get; set; }
        public string RAMSerial { get; set; }
        public string OSSerial { get; set; }
        public string PCName { get; set; }
        public string Username { get; set; }
        public string TimeZone { get; set; }
        public string SessionKey { get; set; }
        public string NewSessionKey { get; set; }
        public string Version { get; set; }

        /// <summary>
        /// Parses the Version text into System.Version. A null, empty or malformed string makes the
        /// constructor throw, and the catch turns that into null, so "1.2.3" gives 1.2.3 and "abc"
        /// gives null.
        /// </summary>
        public Version GetVersion()
        {
            try
            {
                return new Version(Version);
            }
            catch
            {
                return null;
            }
        }

        public PCInfomation()
        {
        }

        public bool IsValidForRunning
        {
            get
            {
                // Counts how many of the four hardware serials were captured; OS serial and the
                // other fields are not counted. With only BaseBoardSerial and HDDSerial set the
                // count is 2 and the record is usable, but with just one it is not.
                int count = (string.IsNullOrEmpty(BaseBoardSerial) ? 0 : 1)
                    + (string.IsNullOrEmpty(ProcessorID) ? 0 : 1)
                    + (string.IsNullOrEmpty(HDDSerial) ? 0 : 1)
                    + (string.IsNullOrEmpty(RAMSerial) ? 0 : 1);

                return count >= 2;
            }
        }

        public bool IsExactlyMatch(string onlineBaseBoardSerial, string onlineHDDSerial, string onlineProcessorID, string onlineRAMSerial)
        {
            // Each of the four checks passes only when both sides are empty, or both are set and
            // the stored value contains the online one. Stored "A1;B2" with online "B2" passes,
            // while an empty stored value against any online value fails. OS serial is not
            // compared.
            if (string.IsNullOrEmpty(BaseBoardSerial) ? !string.IsNullOrEmpty(onlineBaseBoardSerial) : (string.IsNullOrEmpty(onlineBaseBoardSerial) || BaseBoardSerial.IndexOf(onlineBaseBoardSerial) < 0))
            {
                return false;
            }
            if (string.IsNullOrEmpty(ProcessorID) ? !string.IsNullOrEmpty(onlineProcessorID) : (string.IsNullOrEmpty(onlineProcessorID) || ProcessorID.IndexOf(onlineProcessorID) < 0))
            {
                return false;
            }
            if (string.IsNullOrEmpty(HDDSerial) ? !string.IsNullOrEmpty(onlineHDDSerial) : (string.IsNullOrEmpty(onlineHDDSerial) || HDDSerial.IndexOf(onlineHDDSerial) < 0))
            {
                return false;
            }
            if (string.IsNullOrEmpty(RAMSerial) ? !string.IsNullOrEmpty(onlineRAMSerial) : (string.IsNullOrEmpty(onlineRAMSerial) || RAMSerial.IndexOf(onlineRAMSerial) < 0))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Check có hợp lệ để chạy phần mềm không
        /// </summary>
        /// <param name="baseBoardSerial">Mainboard tại thời điểm hiện tại</param>
        /// <param name="processorID">CPU tại thời điểm hiện tại</param>
        /// <param name="hddSerial">List ổ đĩa tại thời điểm hiện tại</param>
        /// <param name="osSerial">Version OS tại thời điểm hiện tại</param>
        /// <param name="onlineSessionKey">Session key hiện tại trên Server</param>
        /// <param name="utcLastSync">Giờ đồng bộ lần trước, trên local PC</param>
        /// <param name="onlineVersionStr">Version hiện tại trên Server</param>
        /// <param name="minDiffereceDay">Min ngày nếu chạy quá mốc này thì check lại trên Server</param>
        public bool CheckValidPC(string baseBoardSerial, string processorID, string hddSerial, string ramSerial, string osSerial, string onlineSessionKey, DateTime? utcLastSync, DateTime utcNow, string onlineVersionStr, double minDiffereceDay, out string message)
        {
            message = "";

            // A blank server key, or one equal to the stored key, ends the check as valid before
            // any hardware is looked at.
            if (string.IsNullOrWhiteSpace(onlineSessionKey) || onlineSessionKey.Equals(SessionKey))
            {
                return true;
            }

            // Once the keys differ, utcLastSync must have a value, since .Value throws on null.
            // For example, a last sync ten days ago with minDiffereceDay 7 returns true with the
            // day count in message.
            TimeSpan span = utcNow.Subtract(utcLastSync.Value);
            if (span.TotalDays >= minDiffereceDay)
            {
                message = string.Format("So ngay: {0}", span.TotalDays);
                return true;
            }

            // From here message collects the stored value of every component that fails to match,
            // each behind its tag.
            message = "Session key not match:" + SessionKey;

            int countMatch = 0;

            // Whitespace-only counts as empty here, unlike IsExactlyMatch. An empty stored value
            // matches only an empty current value.
            if (string.IsNullOrWhiteSpace(BaseBoardSerial) ? string.IsNullOrWhiteSpace(baseBoardSerial) : (!string.IsNullOrWhiteSpace(baseBoardSerial) && BaseBoardSerial.IndexOf(baseBoardSerial) >= 0))
            {
                countMatch++;
            }
            else
            {
                message = message + "|BB:" + BaseBoardSerial;
            }

            if (string.IsNullOrWhiteSpace(ProcessorID) ? string.IsNullOrWhiteSpace(processorID) : (!string.IsNullOrWhiteSpace(processorID) && ProcessorID.IndexOf(processorID) >= 0))
            {
                countMatch++;
            }
            else
            {
                message = message + "|CPU:" + ProcessorID;
            }

            if (string.IsNullOrWhiteSpace(HDDSerial) ? string.IsNullOrWhiteSpace(hddSerial) : (!string.IsNullOrWhiteSpace(hddSerial) && HDDSerial.IndexOf(hddSerial) >= 0))
            {
                countMatch++;
            }
            else
            {
                message = message + "|HDD:" + HDDSerial;
            }

            if (string.IsNullOrWhiteSpace(RAMSerial) ? string.IsNullOrWhiteSpace(ramSerial) : (!string.IsNullOrWhiteSpace(ramSerial) && RAMSerial.IndexOf(ramSerial) >= 0))
            {
                countMatch++;
            }
            else
            {
                message = message + "|RAM:" + RAMSerial;
            }

            if (string.IsNullOrWhiteSpace(OSSerial) ? string.IsNullOrWhiteSpace(osSerial) : (!string.IsNullOrWhiteSpace(osSerial) && OSSerial.IndexOf(osSerial) >= 0))
            {
                countMatch++;
            }
            else
            {
                message = message + "|OS:" + OSSerial;
            }

            // Three of the five components must match, so a changed RAM and OS still pass, while a
            // third change fails.
            if (countMatch >= 3)
            {
                return true;
            }

            return false;
        }
    }
}
