/*
 * Wraps licensing for one module number, using either a standalone licence object or a network
 * client according to the licence type held in saved settings. Both licence objects are created
 * lazily on first property access, so reading Status or calling a check method can construct them.
 * ManageLicense shows a dialog that edits this object's properties directly, then saves the
 * settings; in network mode with changed server details it checks out any existing client and
 * replaces it. The check methods dispatch on the licence type and swallow exceptions, returning a
 * default value instead.
 */
using System;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Threading;
using DA.Common.SavedSettings;
using ZENBERA.NLM;
using ZENBERA.NLM.View;
using System.Management;

namespace ZENBERA
{
    public class BQPMManage : IDisposable
    {
        /// <summary>
        /// Holds the licence type and server details; the properties below read and write this
        /// instance in place, and it is persisted only by the Save call in ManageLicense.
        /// </summary>
        private SavedSettingsRegistry<BQPMManageSettings> m_Settings;


        private BQPM_Standalone _BQPM_Standalone = null;
        internal BQPM_Standalone BQPM_Standalone
        {
            get
            {
                // Created on first access with the current module number, so the getter always
                // hands back an instance.
                if (_BQPM_Standalone == null)
                {
                    _BQPM_Standalone = new BQPM_Standalone(ModuleNo);
                }
                return _BQPM_Standalone;
            }
            private set { _BQPM_Standalone = value; }
        }

        private BQPMClient _BQPM_Client = null;
        internal BQPMClient BQPM_Client
        {
            get
            {
                // Server name and port are captured when the client is created, so later edits to
                // the settings do not reach an existing client; ManageLicense replaces it instead.
                if (_BQPM_Client == null)
                {
                    _BQPM_Client = new BQPMClient(ModuleNo, ServerNameOrIp, ServerPort);
                }
                return _BQPM_Client;
            }
            private set { _BQPM_Client = value; }
        }

        public LicenseType LicenseType
        {
            get { return m_Settings.Instance.LicenseType; }
            set { m_Settings.Instance.LicenseType = value; }
        }

        public string ServerNameOrIp
        {
            get { return m_Settings.Instance.ServerNameOrIP; }
            // Null becomes an empty string and surrounding whitespace is removed, so ManageLicense
            // treats " host " and "host" as the same server.
            set { m_Settings.Instance.ServerNameOrIP = value?.Trim() ?? ""; }
        }

        public int ServerPort
        {
            get { return m_Settings.Instance.ServerPort; }
            set { m_Settings.Instance.ServerPort = value; }
        }

        public int ModuleNo { get; private set; }
        public string Status
        {
            get
            {
                var enumType = LicenseType;

                if (enumType == LicenseType.Network)
                {
                    if (BQPM_Client != null)
                        return BQPM_Client.Status;
                    else
                        return "Not working";
                }
                if (enumType == LicenseType.Standalone)
                {
                    if (BQPM_Standalone != null)
                        return BQPM_Standalone.Status;
                    else
                        return "Not working";
                }
                // Reached for any licence type other than Network or Standalone.
                return "Not working. Please select one License Type.";

            }
        }

        public string SA_LicenseOwner
        {
            get
            {
                if (LicenseType == LicenseType.Standalone)
                {
                    if (BQPM_Standalone != null)
                        return BQPM_Standalone.LicenseOwner;
                }

                return "";
            }
        }

        public string SA_ExpiryDate
        {
            get
            {
                if (LicenseType == LicenseType.Standalone)
                {
                    if (BQPM_Standalone != null)
                        return BQPM_Standalone.ExpiryDateString;
                }
                return "";
            }
        }

        public BQPMManage(int ModuleNo)
        {
            var appId = ModuleNo;
            this.ModuleNo = appId;
            // Settings are keyed by module number, so module 3 reads and writes
            // "BQPMManageSettings3" and modules never share values.
            m_Settings = new SavedSettingsRegistry<BQPMManageSettings>(null, $"BQPMManageSettings{this.ModuleNo}", null);
        }

        public void ManageLicense()
        {
            var manageLicense = this;
            // The window receives this instance by reference and can change its properties
            // directly.
            var manageLicenseWindow = new ManageLicenseWindow(ref manageLicense);

            // Server details are captured before the dialog so that a change can be detected after
            // it closes.
            string beforeServerNameOrIp = ServerNameOrIp;
            int beforeServerPort = ServerPort;

            var res = manageLicenseWindow.ShowDialog();
            if (res == true)
            {
                // Settings are saved only when the dialog returns true.
                m_Settings.Save();

                if (LicenseType == LicenseType.Network)
                {
                    if (beforeServerNameOrIp != ServerNameOrIp || beforeServerPort != ServerPort)
                    {
                        // The backing field is tested so that no client is created just to be
                        // checked out; check-out errors are ignored so the replacement still
                        // happens.
                        if (_BQPM_Client != null)
                        {
                            if (BQPM_Client.IsConnected)
                            {
                                try
                                {
                                    BQPM_Client.CheckOut();
                                }
                                catch { }
                            }

                        }
                        BQPM_Client = new BQPMClient(ModuleNo, ServerNameOrIp, ServerPort);
                    }
                    return;
                }

                // Switching to standalone releases a connected client's licence but keeps the
                // client object.
                if (LicenseType == LicenseType.Standalone)
                {
                    if (_BQPM_Client != null)
                    {
                        if (BQPM_Client.IsConnected)
                        {
                            try
                            {
                                BQPM_Client.CheckOut();
                            }
                            catch { }
                        }
                    }
                }
            }

        }

        public void EnterActivationKey(Window parent, bool ForceToShow = false)
        {
            // When forced, the activation dialog is shown whatever the licence type, and a failed
            // activation stops here; otherwise nothing happens unless the type is Standalone.
            if (ForceToShow)
            {
                if (!BQPM_Standalone.ActivateProduct(parent))
                    return;
            }
            else if (LicenseType != LicenseType.Standalone)
            {
                return;
            }
            BQPM_Standalone.CheckLicense_V3("1234");
        }

        public string CheckLicense(string param)
        {
            string result = " ";
            try
            {
                var enumType = LicenseType;

                if (enumType == LicenseType.Standalone)
                {
                    if (BQPM_Standalone != null)
                    {
                        // The decrypted reply must contain param starting exactly at index 1. With
                        // param "ab", a reply of "xab..." matches but "abx..." does not. On a
                        // match the result is one random character, then "ab", then three random
                        // characters.
                        if (Encryption.Decrypt(BQPM_Standalone.CheckLicense(param)).IndexOf(param) == 1)
                            result = Support.GenerateRandomString(1) + param + Support.GenerateRandomString(3);
                    }

                }

                if (enumType == LicenseType.Network)
                {
                    if (Encryption.Decrypt(BQPM_Client.CheckLicense(param)).IndexOf(param) == 1)
                        result = Support.GenerateRandomString(1) + param + Support.GenerateRandomString(3);
                }
            }
            catch { }
            // On a failed match or an exception, the single-space default is what gets encrypted
            // and returned.
            return Encryption.Encrypt(result);
        }

        public string CheckLicense_V3(string param)
        {
            // Returned unchanged when the type matches neither case or a check throws.
            string result = " ";
            try
            {
                var enumType = LicenseType;

                switch (enumType)
                {
                    case LicenseType.Standalone:
                        if (BQPM_Standalone != null)
                            result = BQPM_Standalone.CheckLicense_V3(param);
                        break;
                    case LicenseType.Network:
                        if (BQPM_Client != null)
                            result = BQPM_Client.CheckLicense_V3(param);
                        break;
                    default:
                        break;
                }
            }
            catch { }
            return result;
        }

        public void Dispose()
        {
            try
            {
                // Check-out runs on a new thread so disposal does not wait for it; only if
                // starting that thread throws is check-out tried synchronously, with its errors
                // ignored.
                new Thread(delegate () { if (_BQPM_Client != null) { BQPM_Client.CheckOut(); } }).Start();
            }
            catch
            {
                try
                {
                    if (_BQPM_Client != null)
                    {
                        BQPM_Client.CheckOut();
                    }
                }
                catch (Exception)
                {
                }
            }

        }
    }
}
