/*
 * Keeps a saved list of licenses for one module number, chooses the license that covers that
 * module, and keeps it current by validating against a JSON web API. The constructor loads the
 * saved list and either syncs at once, when no license is chosen, or starts a timer that runs one
 * PerformCheck. CheckLicense chooses the license again on every call, returns an encrypted value
 * whose form depends on whether that license is working, and starts a background PerformCheck.
 * PerformCheck syncs through DB_SyncLicensesAsync when the last sync is old or failures have built
 * up; that sync posts each matching license to the validate endpoint, or asks for a trial when
 * none match. All state (licenses, LastSync, TryCount, session keys, status text) lives in the
 * saved settings object and is persisted only when Save is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Web.Script.Serialization;
using DA.Common.SavedSettings;
using Newtonsoft.Json;

namespace ZENBERA.NLM
{
    public class BQPM_Standalone
    {
        /// <summary>
        /// Module this instance licenses; a license counts when its ModuleNo equals it or its
        /// ChildModules list contains it.
        /// </summary>
        private readonly int ModuleNo;

        /// <summary>
        /// PerformCheck forces a sync once LastSync is at least this many days old, even while the
        /// license still works.
        /// </summary>
        const int OfflineDays = 2;
        /// <summary>
        /// Once LastSync is more than this many days old, GetLocalLicense returns no license at
        /// all, so IsWorking turns false until a sync moves LastSync forward.
        /// </summary>
        const int MaxOfflineDays = 5;

        const double onlineInterval = 1000 * 60 * 60 * 12;    //12 hours;
        const double offlineInterval = 1000 * 60 * 60;    //1hour;

        /// <summary>
        /// Limit on consecutive failed syncs: at 50, PerformCheck always syncs and GetLocalLicense
        /// returns null. For example, three failed syncs in a row give TryCount 3, and one
        /// successful sync resets it to 0.
        /// </summary>
        const int MaxSyncTryCount = 50;

        /// <summary>
        /// License chosen by GetLocalLicense; it may be an expired match, which keeps
        /// ExpiryDateString filled while IsWorking is false.
        /// </summary>
        LicenseItem SelectedLicense;
        InternetTime m_internetTime;

        /// <summary>
        /// Count of consecutive syncs with at least one failed validation, stored in the saved
        /// settings so it survives restarts once Save runs.
        /// </summary>
        private int TryCount
		{
            get
			{
                return m_SavedSettings.Instance.TryCount;
            }
            set
			{
                m_SavedSettings.Instance.TryCount = value;
            }
        }

        /// <summary>
        /// Time of the last completed sync. DB_SyncLicensesAsync sets it even when some validations
        /// failed, so TryCount is what tracks repeated failures.
        /// </summary>
        private DateTime LastSync
		{
            get
			{
                return m_SavedSettings.Instance.LastSync;
            }
            set
			{
                m_SavedSettings.Instance.LastSync = value;
            }
        }

        /// <summary>
        /// Never returns null: a missing value is replaced by a new empty SessionKeys that is
        /// stored in the settings before it is returned.
        /// </summary>
        private LicenseAPI.SessionKeys SessionKeys
		{
            get
			{
                if (m_SavedSettings.Instance.SessionKeys != null)
                    return m_SavedSettings.Instance.SessionKeys;

                return m_SavedSettings.Instance.SessionKeys = new LicenseAPI.SessionKeys();
            }
            set
			{
                m_SavedSettings.Instance.SessionKeys = value;
            }
        }

        /// <summary>
        /// Created empty and stored on first read, so callers get a list that adding to or removing
        /// from changes the saved settings directly.
        /// </summary>
        private List<LicenseItem> Licenses
        {
            get
            {
                if (m_SavedSettings.Instance.Licenses != null)
                    return m_SavedSettings.Instance.Licenses;

                return m_SavedSettings.Instance.Licenses = new List<LicenseItem>();
            }
            set
            {
                m_SavedSettings.Instance.Licenses = value;
            }
        }

        public string ExpiryDateString
		{
            get
			{
                if (SelectedLicense != null)
                {
                    var date = SelectedLicense.EndDate;

                    // An end date in year 3000 or later is shown as a perpetual license rather
                    // than as a date.
                    if (date.Year >= 3000) return "Perpetual";

                    date = date.ToLocalTime();

                    return date.ToLongDateString();
                }

                return "";
            }
        }

        /// <summary>
        /// Prefers the owner name from the server, falls back to the license email, and gives an
        /// empty string when no license is chosen.
        /// </summary>
        public string LicenseOwner { get { return (SelectedLicense?.LicenseOwner) ?? SelectedLicense?.Email ?? ""; } }

        /// <summary>
        /// Human-readable status text written by GetLocalLicense every time it picks a license.
        /// </summary>
        public string Status
		{
            get
			{
                return m_SavedSettings.Instance.Status;
            }
            private set
			{
                m_SavedSettings.Instance.Status = value;
            }
        }

        /// <summary>
        /// Checked against internet time when that source is online, otherwise against the local
        /// clock (see GetUtcNow).
        /// </summary>
        public bool IsWorking { get { return SelectedLicense?.IsValid(GetUtcNow()) ?? false; } }

        public bool IsTrial { get { return SelectedLicense?.LicenseType == LicenseAPI.LicenseType.Trial; } }


        /// <summary>
        /// The constructor replaces this base address with the one from the saved settings;
        /// relative paths such as "validate" and "logout" resolve against it.
        /// </summary>
        HttpClient httpClient = new HttpClient
        {
            BaseAddress = new Uri("https://license.vendor.example/api/v3/sal/"),
            Timeout = new TimeSpan(0,1,0) //1 minute
        };



        /// <summary>
        /// Backing store for all persisted licensing state; the properties above read and write its
        /// Instance.
        /// </summary>
        SavedSettingsRegistry<BQPM_SA_Settings> m_SavedSettings = new SavedSettingsRegistry<BQPM_SA_Settings>();

        /// <summary>
        /// Starts only in the constructor, and its handler stops it before checking, so within this
        /// class it runs PerformCheck once, 30 seconds after construction.
        /// </summary>
        System.Timers.Timer updateTimer = new System.Timers.Timer(30000);




        public BQPM_Standalone(int moduleNumber)
        {
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            ModuleNo = moduleNumber;
            // Overrides the initializer's address, so the endpoint comes from saved settings.
            httpClient.BaseAddress = new Uri(m_SavedSettings.Instance.ApiBaseAddress);

            // Created before GetLocalLicense, which reads its UtcNow to compare against end dates
            // and LastSync.
            m_internetTime = new InternetTime(true);

            SelectedLicense = GetLocalLicense();

            // With no license chosen, this syncs synchronously and blocks the constructor, and may
            // register a trial. SelectedLicense is not chosen again here; the next CheckLicense
            // call picks up any new entry.
            if (SelectedLicense == null)
            {
                DB_SyncLicenses();
            }
            else
            {
                // A delayed check is set up only when a license was found; otherwise the sync
                // above has already run.
                updateTimer.Interval = 30000;
                updateTimer.Elapsed += UpdateTimer_Elapsed;
                updateTimer.Start();
            }

        }


        /// <summary>
        /// Chooses the license again, wraps the input in random characters only when it is working,
        /// and returns the encrypted string. The background PerformCheck affects later calls, not
        /// this one.
        /// </summary>
        public string CheckLicense(string param)
        {
            string result = param;

            SelectedLicense = GetLocalLicense();

            if (IsWorking)
                result = Support.GenerateRandomString(1) + result + Support.GenerateRandomString(3);

            // Fire-and-forget: the call returns without waiting for the sync, and an exception
            // inside PerformCheck is not seen here.
            Task.Run(() => PerformCheck()).ConfigureAwait(false);

            return Encryption.Encrypt(result);
        }

        /// <summary>
        /// Same flow as CheckLicense, but encrypts with Encryption_V3, the class also used to
        /// decrypt server replies.
        /// </summary>
        public string CheckLicense_V3(string param)
        {
            string result = param;

            SelectedLicense = GetLocalLicense();

            if (IsWorking)
                result = Support.GenerateRandomString(1) + result + Support.GenerateRandomString(3);

            Task.Run(() => PerformCheck()).ConfigureAwait(false);


            return Encryption_V3.Encrypt(result);
        }


        public bool ActivateProduct(Window parent)
        {
            var result = ActivateWithForm(parent);

            // Persists only on success; ActivateWithForm also starts a background save after the
            // dialog closes.
            if (result) m_SavedSettings.Save();

            return result;
        }

        /// <summary>
        /// Only standalone licenses can log out. The server must accept the request before the
        /// license is removed from the local list and the change is saved; any failure throws and
        /// leaves the list unchanged.
        /// </summary>
        public void Logout()
        {
            if (SelectedLicense == null) throw new Exception("No valid license");

            if (SelectedLicense.LicenseType != LicenseAPI.LicenseType.Standalone)
            {
                throw new Exception("License is not valid");
            }
            else
            {
                var pcInfoMsg = SystemIdUtils.GetPCInfomation();

                pcInfoMsg.Email = SelectedLicense.Email;
                pcInfoMsg.Code = SelectedLicense.ActivationCode;
                // Sends the current session key for this activation code so the server can match
                // the session being ended.
                pcInfoMsg.SessionKey = SessionKeys.GetSessionKey(SelectedLicense.ActivationCode);

                string message;
                if (!RequestLogout(pcInfoMsg, out message))
                    throw new Exception("Can not logout: " + message);
            }

            Licenses.Remove(SelectedLicense);
            SelectedLicense = null;

            m_SavedSettings.Save();
        }


        /// <summary>
        /// Synchronous wrapper for callers that are not async; it blocks until the whole sync
        /// finishes.
        /// </summary>
        public string DB_SyncLicenses()
        {
            return Task.Run(async () => await DB_SyncLicensesAsync()).Result;
        }

        /// <summary>
        /// Validates every saved license that covers ModuleNo, updates or drops it based on the
        /// reply, then records LastSync and TryCount and saves. The result is empty on success or
        /// holds a server message.
        /// </summary>
        private async Task<string> DB_SyncLicensesAsync()
        {
            var pcInfoMsg = SystemIdUtils.GetPCInfomation();

            // With no license covering this module, requesting a trial replaces the normal sync.
            // That path returns before the Save and TryCount updates below; PerformCheck saves
            // afterwards, but the constructor path does not.
            if (Licenses == null || !Licenses.Any(x => x.ChildModules?.Contains(ModuleNo) ?? false))
            {
                return await TryGetTrialLicense(pcInfoMsg);
            }

            string result = "";
            bool success = true;

            DateTime? serverTime = null;

            // Walks backwards so RemoveAt(i) only shifts entries that were already visited.
            int startIdx = Licenses.Count - 1;
            LicenseItem license = null;

            for (int i = startIdx; i >= 0; i--)
            {
                license = Licenses[i];

                if (license == null)
                {
                    Licenses.RemoveAt(i);
                    continue;
                }

                // Licenses for other modules are kept but neither sent nor changed.
                if (license.ChildModules?.Contains(ModuleNo) != true) continue;

                pcInfoMsg.Code = license.ActivationCode;
                pcInfoMsg.Email = license.Email;
                pcInfoMsg.ModuleNo = license.ModuleNo;

                // Trial licenses use a session-key name built from the module, e.g. module 7 gives
                // "TRIAL7"; others use their activation code.
                string code = license.LicenseType == LicenseAPI.LicenseType.Trial ? $"TRIAL{license.ModuleNo}" : license.ActivationCode;

                pcInfoMsg.SessionKey = SessionKeys.GetSessionKey(code);
                // A new session key is requested before sending; both failure branches below call
                // RestoreSessionKey for the same code when the server gives no accepting reply.
                pcInfoMsg.NewSessionKey = SessionKeys.NewSessionKey(code);

                try
                {
                    var kt = await ValidateOneLicenseAsync(pcInfoMsg);

                    // Null means the request failed or the body was empty; the license is kept
                    // unchanged and the sync counts as failed, with no message.
                    if (kt == null)
                    {
                        SessionKeys.RestoreSessionKey(code);
                        success = false;
                        continue;
                    }

                    serverTime = kt.TimeStamp;

                    if (kt.Status)
                    {
                        // Dates and owner are updated only when the server sends an end date;
                        // otherwise the saved dates stay.
                        if (kt.EndDate.HasValue)
                        {
                            license.StartDate = kt.StartDate ?? DateTime.UtcNow;
                            license.EndDate = kt.EndDate.Value;
                            license.LicenseOwner = kt.Owner;
                        }

                        license.ChildModules = kt.ChildModules;

                        // If the server's module list no longer includes this module, the license
                        // is removed from the saved list.
                        if (license.ChildModules == null || !license.ChildModules.Contains(ModuleNo))
                        {
                            Licenses.RemoveAt(i);
                        }
                    }
                    else
                    {
                        SessionKeys.RestoreSessionKey(code);
                        success = false;
                        // Each failing license overwrites the message, so the one returned comes
                        // from the last failure seen, the one with the lowest index.
                        result = kt.Message;
                    }
                }
                catch (Exception ex)
                {
                    // Returning here skips the LastSync, TryCount and Save updates for the whole
                    // sync.
                    return "Error while checking licenses: " + ex.Message;
                }
            }

            license = null;

            // Prefers the server's timestamp from the last reply that had one, and falls back to
            // internet time when no reply arrived.
            LastSync = serverTime ?? m_internetTime.UtcNow;

            // A single failed license in the pass counts as a failed sync.
            if (success) TryCount = 0;
            else TryCount++;

            m_SavedSettings.Save();

            return result;
        }

        private void UpdateTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Stopped before checking so a slow sync cannot overlap with another Elapsed event.
            updateTimer.Stop();

            PerformCheck();
        }

        void PerformCheck()
        {
            var tryingTime = m_internetTime.UtcNow - LastSync;

            // Syncs when no license is chosen, when the last sync is two days old or older, or
            // when failures have reached the limit. For example, LastSync 1.5 days ago, TryCount 3
            // and a chosen license means no sync, only cleanup and save.
            if (SelectedLicense == null || !(tryingTime.TotalDays < OfflineDays) || TryCount >= MaxSyncTryCount)
            {
                DB_SyncLicenses();
            }

            // Runs on every check, whether or not a sync happened.
            SessionKeys.CleanUp();

            m_SavedSettings.Save();
        }

        /// <summary>
        /// True only when the server returned 200 OK; otherwise message holds the server's 400 text
        /// or a connection error.
        /// </summary>
        internal bool RequestLogout(LicenseAPI.PCInfomation pcInfoMsg, out string message)
        {
            var kt = Task.Run(() => RequestLogoutAsync(pcInfoMsg));

            message = kt.Result;

            return string.IsNullOrWhiteSpace(message);
        }

        private async Task<string> RequestLogoutAsync(LicenseAPI.PCInfomation pcInfoMsg)
        {
            var message = "";

            try
            {
                var content = new StringContent(new JavaScriptSerializer().Serialize(pcInfoMsg), System.Text.Encoding.UTF8, "application/json");

                var response = await httpClient.PostAsync("logout", content);

                // The empty string means success: a 400 reply passes its body through as the
                // message, and any other status or exception gives a "Can not contact the server"
                // message.
                if (response.StatusCode == HttpStatusCode.OK) message = "";
                else if (response.StatusCode == HttpStatusCode.BadRequest)
                {
                    message = await (response.Content.ReadAsStringAsync());
                }
                else message = "Can not contact the server";

            }
            catch (Exception ex)
            {
                message = ("Can not contact the server: " + ex.Message);
            }

            return message;
        }

        /// <summary>
        /// Blocking wrapper used by the activation dialog callback.
        /// </summary>
        internal LicenseAPI.APIResponseMessage ValidateOneLicense(LicenseAPI.PCInfomation pcInfoMsg)
        {
            return Task.Run(() => ValidateOneLicenseAsync(pcInfoMsg)).Result;
        }


        /// <summary>
        /// Posts the machine and license data as JSON to "validate". Reply bodies are quoted
        /// strings, so the quotes are trimmed before the text is decrypted with Encryption_V3 and
        /// parsed with Newtonsoft.Json.
        /// </summary>
        async Task<LicenseAPI.APIResponseMessage> ValidateOneLicenseAsync(LicenseAPI.PCInfomation pcInfoMsg)
        {
            try
            {
                var content = new StringContent(new JavaScriptSerializer().Serialize(pcInfoMsg), System.Text.Encoding.UTF8, "application/json");

                var response = await httpClient.PostAsync("validate", content);

                // Any status other than 200 or 400 becomes a failed reply rather than null, so
                // callers report it as a server message, not as lost connectivity.
                if(response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.BadRequest)
                {
                    return new LicenseAPI.APIResponseMessage { Status = false, Message = "Invalid response from server" };
                }

                var msgString = (await response.Content.ReadAsStringAsync())?.Trim('\"');

                // The exception is caught by the outer catch below, so an empty body returns null,
                // the same as a network failure.
                if (string.IsNullOrWhiteSpace(msgString))
                    throw new Exception("Invalid response from server");

                try
                {

                    LicenseAPI.APIResponseMessage msg = JsonConvert.DeserializeObject<LicenseAPI.APIResponseMessage>(Encryption_V3.Decrypt(msgString));

                    return msg;
                }
                catch
                {
                    // Text that cannot be decrypted or parsed is turned into a failed reply
                    // instead of an exception.
                    return new LicenseAPI.APIResponseMessage { Status = false, Message = "Invalid response from server" };
                }

            }
            catch
            {
                // Null means "server not reached"; every caller treats it as an offline failure.
                return null;
            }
        }


        /// <summary>
        /// Asks the server for a trial for this module. Even when Status is false, a reply with an
        /// end date is still saved as a local trial license, but LastSync and TryCount change only
        /// when Status is true.
        /// </summary>
        async Task<string> TryGetTrialLicense(LicenseAPI.PCInfomation pcInfoMsg)
        {
            var message = "";

            pcInfoMsg.Type = LicenseAPI.LicenseType.Trial;
            pcInfoMsg.ModuleNo = ModuleNo;

            var kt = await ValidateOneLicenseAsync(pcInfoMsg);

            if (kt != null)
            {
                if (kt.EndDate.HasValue)
                {
                    if (Licenses == null) Licenses = new List<LicenseItem>();

                    // Stored with activation code "TRIAL" and an empty email; the trial session
                    // key used later in syncs is named from the module number instead.
                    LicenseItem license = new LicenseItem
                    {
                        ModuleNo = ModuleNo,

                        ActivationCode = "TRIAL",
                        Email = "",

                        BaseBoardSerial = pcInfoMsg.BaseBoardSerial,
                        HDDSerial = pcInfoMsg.HDDSerial,
                        ProcessorID = pcInfoMsg.ProcessorID,
                        RAMSerial = pcInfoMsg.RAMSerial,

                        StartDate = kt.StartDate ?? DateTime.UtcNow,
                        EndDate = kt.EndDate.Value,
                        ChildModules = kt.ChildModules,
                        LicenseType = LicenseAPI.LicenseType.Trial,
                        LicenseOwner = kt.Owner
                    };

                    Licenses.Add(license);
                }

                if (kt.Status)
                {
                    LastSync = kt.TimeStamp;
                    TryCount = 0;
                    message = "";
                }
                else
                {
                    message = kt.Message;
                }
            }
            else
            {
                // Returned when the validate call gave null, i.e. the server could not be reached.
                message = "Failed to register for trial. Please make sure this PC is connected to the Internet to verify license";
            }

            return message;
        }

        #region ActivateWithForm

        /// <summary>
        /// Shows the activation dialog, whose callback validates the entered code and email online,
        /// adds or refreshes the matching license at the front of the list, and returns whether the
        /// dialog should report success.
        /// </summary>
        private bool ActivateWithForm(Window parent)
        {
            ActivationWindow activationWindow = new ActivationWindow(new ActivationWindow.ActivationFunction((Window window, string email, string code) =>
            {
                // The code and email are normalised to trimmed upper case, so a later lookup
                // compares codes exactly and emails ignoring case.
                string activationCode = string.IsNullOrWhiteSpace(code) ? "" : code.Trim().ToUpper();
                email = string.IsNullOrWhiteSpace(email) ? "" : email.Trim().ToUpper();

                LicenseAPI.PCInfomation pcInfoMsg = SystemIdUtils.GetPCInfomation();

                pcInfoMsg.Type = LicenseAPI.LicenseType.Standalone;
                pcInfoMsg.Code = activationCode;

                pcInfoMsg.Email = email;
                pcInfoMsg.SessionKey = SessionKeys.GetSessionKey(activationCode);
                pcInfoMsg.NewSessionKey = SessionKeys.NewSessionKey(activationCode);

                try
                {
                    // Blocks the UI thread while it waits for the server reply.
                    LicenseAPI.APIResponseMessage kt = ValidateOneLicense(pcInfoMsg);

                    // Thrown errors here fall into the catch below, which shows the message and
                    // calls RestoreSessionKey for this code again.
                    if (kt is null)
                    {
                        SessionKeys.RestoreSessionKey(activationCode);
                        throw new Exception("Please make sure this PC is connected to the Internet.");
                    }

                    if (!kt.Status)
                        throw new Exception(kt.Message);

                    if (!kt.EndDate.HasValue)
                        throw new Exception("Invalid license information.");

                    // Rejects codes that are valid for the server but whose module list does not
                    // cover this module.
                    if (kt.ChildModules?.Contains(ModuleNo) != true)
                        throw new Exception("The activation code is not applicable for this tool.");

                    LastSync = kt.TimeStamp;

                    if (Licenses == null) Licenses = new List<LicenseItem>();

                    // An existing entry matches only when both the code (exact) and the email
                    // (ignoring case) are non-empty and equal to the ones entered.
                    LicenseItem licenseItem = Licenses.Count > 0
                        ? Licenses.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.ActivationCode) &&
                                                       x.ActivationCode.Equals(activationCode, StringComparison.Ordinal) &&
                                                       !string.IsNullOrWhiteSpace(x.Email) &&
                                                       x.Email.Equals(email, StringComparison.OrdinalIgnoreCase))
                        : null;

                    if (licenseItem is null)
                    {
                        licenseItem = new LicenseItem
                        {
                            ModuleNo = kt.ChildModules.First(),

                            ActivationCode = activationCode,
                            Email = email,

                            BaseBoardSerial = pcInfoMsg.BaseBoardSerial,
                            HDDSerial = pcInfoMsg.HDDSerial,
                            ProcessorID = pcInfoMsg.ProcessorID,
                            RAMSerial = pcInfoMsg.RAMSerial,

                            EndDate = kt.EndDate.Value,
                            ChildModules = kt.ChildModules,
                            StartDate = kt.TimeStamp,
                            LicenseType = LicenseAPI.LicenseType.Standalone,
                            LicenseOwner = kt.Owner
                        };

                        // Inserted at the front because GetLocalLicense takes the first match, so
                        // the newest activation is preferred.
                        Licenses.Insert(0, licenseItem);
                        MessageBox.Show(window, "Activated successfully. Please restart the program.", "Activation", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }
                    else
                    {
                        MessageBox.Show(window, "This activation code has already been added.", "Activation", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        // Refreshes the existing entry with server data and this machine's
                        // identifiers; its StartDate is left as it was.
                        licenseItem.EndDate = kt.EndDate.Value;
                        licenseItem.ChildModules = kt.ChildModules;
                        licenseItem.BaseBoardSerial = pcInfoMsg.BaseBoardSerial;
                        licenseItem.HDDSerial = pcInfoMsg.HDDSerial;
                        licenseItem.ProcessorID = pcInfoMsg.ProcessorID;
                        licenseItem.RAMSerial = pcInfoMsg.RAMSerial;
                        licenseItem.LicenseOwner = kt.Owner;

                        // Moves the refreshed entry to the front so GetLocalLicense prefers it.
                        var idx = Licenses.IndexOf(licenseItem);
                        if (idx > 0)
                        {
                            Licenses.RemoveAt(idx);
                            Licenses.Insert(0, licenseItem);
                        }
                    }
                 }
                catch (Exception ex)
                {
                    // Any failure, including server rejections and connection errors, is shown to
                    // the user, and the callback returns false.
                    MessageBox.Show(window, "Can not validate the Activation Code: " + ex.Message, "Activation", MessageBoxButton.OK, MessageBoxImage.Hand);

                    SessionKeys.RestoreSessionKey(activationCode);
                    return false;
                }


                return true;
            }));

            if (parent != null) activationWindow.Owner = parent;

            var kt = activationWindow.ShowDialog();

            // Saves in the background whatever the dialog result was.
            Task.Run(() =>
            {
                m_SavedSettings.Save();
            }).ConfigureAwait(false);



            // ShowDialog returns a nullable bool; only true counts as activation.
            return (kt == true);
        }

        #endregion ActivateWithForm





        #region private methods

        /// <summary>
        /// Chooses the license for ModuleNo and sets Status. It returns null when the list is
        /// empty, offline too long or failures reached the limit; otherwise it prefers an unexpired
        /// license, and only then an expired one.
        /// </summary>
        private LicenseItem GetLocalLicense()
        {
            LicenseItem result = null;

            DateTime utcNow = m_internetTime.UtcNow;

            if (Licenses == null || Licenses.Count == 0)
            {
                Status = "Not working: no license found. License may be invalid or expired.";
                return null;
            }

            // For example, a LastSync 6 days ago gives 6 > MaxOfflineDays, so no license is
            // returned whatever the saved end dates are.
            TimeSpan span = utcNow - LastSync;
            if (span.TotalDays > MaxOfflineDays || TryCount >= MaxSyncTryCount)
            {
                Status = "Not working: connect to the Internet to validate license.";
                return null;
            }

            try
            {
                // Licenses whose own ModuleNo matches win over those that only list it among their
                // child modules; within each group the earliest list position wins.
                result = Licenses.FirstOrDefault((LicenseItem x) => x.ModuleNo == ModuleNo &&
                                                                    x.EndDate >= utcNow)
                         ?? Licenses.FirstOrDefault((LicenseItem x) => x.ChildModules != null && x.ChildModules.Count > 0 && x.ChildModules.Contains(ModuleNo) && x.EndDate >= utcNow);

                if (result != null)
                {
                    Status = "Working";
                }
                else
                {
                    // No unexpired match: an expired match is still returned so ExpiryDateString
                    // can show its date, while IsWorking stays false.
                    result = Licenses.FirstOrDefault((LicenseItem x) => x.ModuleNo == ModuleNo)
                             ?? Licenses.FirstOrDefault((LicenseItem x) => x.ChildModules != null && x.ChildModules.Count > 0 && x.ChildModules.Contains(ModuleNo));

                    if (result is null)
                    {
                        Status = "Not working: no valid license found.";
                    }
                    else
                    {
                        Status = "Not working: license has expired.";
                    }
                }
            }
            catch
            {
                // Any exception while searching leaves no license chosen.
                Status = "Not working: Error while checking license. Please check if the internet is connected.";
                result = null;
            }
            return result;
        }

        /// <summary>
        /// Uses internet time only when that source reports itself online, falling back to the
        /// local clock.
        /// </summary>
        private DateTime GetUtcNow()
		{
			return (m_internetTime?.IsOnline ?? false) ? m_internetTime.UtcNow : DateTime.UtcNow;
		}

        #endregion


    }
}
