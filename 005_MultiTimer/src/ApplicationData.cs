namespace MultiTimer {
   using System;
   using System.Diagnostics;
   using System.Globalization;
   using System.IO;
   using System.Net;
   using System.Reflection;
   using System.Security.Cryptography;
   using System.Text;
   using System.Windows;
   using System.Windows.Input;
   using System.Xml;
   using MultiTimer.Reports;
   using MultiTimer.ConfigProviders;
   using LorriNo.Wpf.Controls;

   public class ApplicationData {
      public delegate T GetValue<T>();

      private const String RegPath = @"\Software\LorriNo\";
      private static String _appName;
      /// <summary>
      /// null means activated (no trial). DateTime.MinValue means a trial that counts as expired.
      /// Any other value is the trial's end. IsTrial, DaysLeft and HasExpired all depend on this.
      /// </summary>
      private static DateTime? _expire;
      private static bool _external;
      private static String _filesLocation;
      private static IConfigProvider _configuration;
      private static bool _omtMode;
      private static int _subsMode = 0;
      private static DateTime _ldate;

      /// <summary>
      /// Reads the value.
      /// </summary>
      /// <param name="valueName">Name of the value.</param>
      /// <param name="allowExternal">if set to <c>true</c> [allow external].</param>
      /// <returns></returns>
      private static String ReadValue(String valueName, bool allowExternal) {
         return _configuration.ReadValue(valueName, allowExternal);
      }

      /// <summary>
      /// Writes the value.
      /// </summary>
      /// <param name="valueName">Name of the value.</param>
      /// <param name="value">The value.</param>
      /// <param name="allowExternal">if set to <c>true</c> [allow external].</param>
      private static void WriteValue(String valueName, String value, ConfigurationLocation location, bool allowExternal) {
         // In external mode, writes not marked allowExternal are silently dropped.
         if(_external && !allowExternal) {
            return;
         }

         _configuration.WriteValue(valueName, value, location, allowExternal);
      }

      /// <summary>
      /// Occurs when [is trial changed].
      /// </summary>
      public static event EventHandler IsTrialChanged;
      /// <summary>
      /// Gets or sets the name of the application.
      /// </summary>
      /// <value>The name of the application.</value>
      public static String ApplicationName {
         get {
            return _appName;
         }
         set {
            // Locate the files
            String fileLocalPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            String fileAppDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                           Path.Combine(@"LorriNo", value));
            String externalPath = Path.Combine(fileLocalPath, value + ".external");
            // A "<name>.external" file next to the executable switches all settings to that XML
            // file. It also places the files in the install folder.
            _external = File.Exists(externalPath);

            _appName = value;
            // use external data
            if(_external) {
               // files are always where the installation is
               _filesLocation = fileLocalPath;

               // Read the license from the external file
               _configuration = new XmlConfigProvider(externalPath, _appName);
            }
            // use system's
            else {
               
               _configuration = new RegistryConfigProvider(RegPath + @"\" + _appName);

               // Read the files location
               _filesLocation = _configuration.ReadValue("FilesLocation", false);
               // A missing or whitespace-only FilesLocation falls back to the user's application
               // data folder under LorriNo\<name>.
               if(_filesLocation == null || _filesLocation.Trim().Length == 0) {
                  // Use the default location
                  _filesLocation = fileAppDataPath;
               }
            }


            // Parse the activation key
            if(Activate(ReadValue("key", true))) {
               // success
               return;
            }

            // Oh well, see if we have a trial
            _expire = DateTime.MinValue;
            //get the id
            String id = ReadValue("id", false);

            // valid id?
            if(id.Length != 40) {
               return;
            }

            // id1 takes 3+4+8+7+10 = 32 characters, the length of a lowercase hex MD5. id2 takes
            // the remaining 8 characters.
            String id1 = id.Substring(28, 3) + id.Substring(0, 4) + id.Substring(32, 8) + id.Substring(7, 7) + id.Substring(16, 10);
            String id2 = id.Substring(31, 1) + id.Substring(14, 2) + id.Substring(4, 3) + id.Substring(26, 2);
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            String hash = String.Empty;
            foreach(byte b in md5.ComputeHash(Encoding.ASCII.GetBytes(id2 + "yaTimer Setup")))
               hash += b.ToString("x2");
            // The id is accepted only if those 32 characters equal the MD5 of id2 plus a fixed
            // suffix.
            if(hash != id1) {
               return;
            }

            try {
               // id2 is read as day (2 digits), month (2) and year (4). Non-numeric or
               // out-of-range parts throw and fall into the catch.
               DateTime sDate = new DateTime(Int32.Parse(id2.Substring(4, 4), CultureInfo.InvariantCulture), Int32.Parse(id2.Substring(2, 2), CultureInfo.InvariantCulture), Int32.Parse(id2.Substring(0, 2), CultureInfo.InvariantCulture));
               // The trial runs 46 days from that start when OriginalVersion is exactly "1.1.0",
               // otherwise 15 days.
               _expire = sDate.AddDays("1.1.0" == ReadValue("OriginalVersion", false) ? 46 : 15);
            } catch {
               _expire = DateTime.MinValue;
               return;
            }

            // sometimes the user changes her date back and forth
            // using it as a loophole on the trial, assume the user
            // will reset their computer clock at least once every 
            // 3 months.
            if(_expire - DateTime.Now > new TimeSpan(90, 0, 0, 0)) {
               _expire = DateTime.MinValue;
            }
         }
      }

      /// <summary>
      /// Gets the name of the version.
      /// </summary>
      /// <value>The name of the version.</value>
      public static String VersionName {
         get {
            // Get the version used by the application
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location);

            // Only show the minor versions if we have to
            return info.ProductMajorPart + "." + info.ProductMinorPart + 
                   // build
                   (info.ProductBuildPart == 0 && info.ProductPrivatePart == 0 ? String.Empty : "." + info.ProductBuildPart) +
                   // private
                   (info.ProductPrivatePart == 0 ? String.Empty : "." + info.ProductPrivatePart) +
                   // trial?
                   (IsTrial ? " Trial" : String.Empty);
         }
      }

      /// <summary>
      /// Gets the version for update.
      /// </summary>
      /// <value>The version for update.</value>
      public static String VersionForUpdate {
         get {
            // Get the version used by the application
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location);

            // Only show the minor versions if we have to
            return info.ProductMajorPart + "." + info.ProductMinorPart + 
                   // build
                   (info.ProductBuildPart == 0 && info.ProductPrivatePart == 0 ? String.Empty : "." + info.ProductBuildPart) +
                   // private
                   (info.ProductPrivatePart == 0 ? String.Empty : "." + info.ProductPrivatePart);
         }
      }

      public static int SubscriptionMode {
         get {
            return _subsMode;
         }
      }

      /// <summary>
      /// Gets a value indicating whether this instance is trial.
      /// </summary>
      /// <value><c>true</c> if this instance is trial; otherwise, <c>false</c>.</value>
      public static bool IsTrial {
         get {
            return _expire != null;
         }
      }

      /// <summary>
      /// Gets the days left in the trial.
      /// </summary>
      /// <value>The days left.</value>
      public static int DaysLeft {
         get {
            if(_expire == null)
               return 0;
            // TimeSpan.Days truncates, so 1.9 days left shows as 1. An expired-at-MinValue trial
            // gives a large negative number.
            return (_expire.Value - DateTime.Now).Days;
         }
      }

      /// <summary>
      /// Gets a value indicating whether this instance has expired.
      /// </summary>
      /// <value><c>true</c> if this instance has expired; otherwise, <c>false</c>.</value>
      public static bool HasExpired {
         get {
            // _omtMode is set only through OneMoreTime and is not read back from storage, so it
            // suppresses expiry for this process only.
            return _expire != null && DateTime.Now > _expire && !_omtMode;
         }
      }

      /// <summary>
      /// Activates the new code.
      /// </summary>
      /// <param name="code">The code.</param>
      /// <returns></returns>
      public static bool ActivateNewCode(String code) {
         // Activation is refused in external mode. The key is stored only after Activate succeeds.
         if(_external) {
            return false;
         }

         if(Activate(code)) {
            // Now update the registry
            WriteValue("key", code, ConfigurationLocation.LocalMachineThenCurrentUser, false);
            return true;
         }

         return false;
      }

      /// <summary>
      /// Activates the specified code.
      /// </summary>
      /// <param name="code">The code.</param>
      /// <returns></returns>
      private static bool Activate(string code) {
         // Must be a valid string
         if(code == null) {
            return false;
         }

         // Calculate the first character of the g
         System.Converter<String, int> g = s => code.ToLower(CultureInfo.InvariantCulture).IndexOf("g");

         // This function returns the bytes that we can later use
         System.Converter<String, byte[]> b = s => {
            // The text after the first "g" is read as a base-29 number, raised to a fixed exponent
            // modulo a fixed modulus, and returned as bytes. Bytes 2, 3–4, 7 and 8 of that result
            // carry the key's fields.
            return new BigInteger(LogErrorStream(code.ToLower(CultureInfo.InvariantCulture).Substring(g(code) + 1))).modPow(new BigInteger("10001", 16), new BigInteger("1623249C1FFFFFFF4EE6DB1F", 16)).getBytes();
         };

         // The lambdas above capture the variable code, not its value, so this reassignment
         // happens before b runs at 263 and b works on the trimmed, dash-free string.
         code = code.Replace("-", "").Trim();
         //WTF, get out!
         if(code.Length != 25) {
            return false;
         }

         // Calculate and use private key & extract the subscription type
         byte[] secret = b("Secret Key 5629356250156714027582582");
         int sum = 0;
         // Bytes 1 through 9 are summed, so the decoded value needs at least ten bytes. The key is
         // accepted only when the sum is a multiple of 133.
         for(int i = 1; i < 10; i++)
            sum += secret[i];

         if(sum % 133 != 0) {
            // A CODE!?  NO WAY!
            return false;
         }

         // handle the subscription type
         if(secret[8] != 3) {
            return false;
         }

         // calculate the date
         DateTime sDate = new DateTime(2006 + secret[7], 1, 1);
         sDate = sDate.AddDays(BitConverter.ToInt16(secret, 3) - 1);

         // Byte 2 picks the key kind: 127 is a subscription, 128 is permanent, and any other value
         // is a trial ending on sDate.
         if(secret[2] == 127) {
            // probation mode
            _expire = DateTime.MinValue;

            // obtain last sync info
            string lsc = _configuration.ReadValue("lsc-id", true);
            if(string.IsNullOrEmpty(lsc)) {
               _subsMode = 3;
            }
            else {
               // decrypt last sync info
               bool decodeSuccess;
               bool status;
               DateTime status_Time;  // UTC timestamp
               string response;
               // The cached reply was stored as Base64 after its signature was verified. Passing
               // null for parts skips the comparison with a request, but field 0 must still match
               // the stored key.
               DecodeSubscriptionStatus(Convert.FromBase64String(lsc), null, out decodeSuccess, out status, out status_Time, out response);
               if(decodeSuccess) {
                  if(status) {
                     // A sync time in the future counts the same as a stale one, so setting the
                     // clock back does not keep the status fresh. Within 15 days gives 1, 15 to 30
                     // days gives 2, and over 30 days or no record gives 3.
                     if(status_Time > DateTime.UtcNow) {
                        _subsMode = 3;
                     }
                     else if(status_Time.AddDays(30) < DateTime.UtcNow) {
                        _subsMode = 3;
                     }
                     else if(status_Time.AddDays(15) < DateTime.UtcNow) {
                        _subsMode = 2;
                     }
                     else {
                        _subsMode = 1;
                     }
                  }
                  else {
                     // 4 means the server signed a "not valid" status, and 5 means the cached
                     // record failed to decode or verify.
                     _subsMode = 4;
                  }
               }
               else {
                  _subsMode = 5;
               }
            }
            // This overrides the MinValue set at 284, so a subscription key never counts as a
            // trial.
            _expire = null;
         }
         else if(secret[2] != 128) {
            // trial mode

            // Make sure the expire date is still valid
            if(sDate < DateTime.Now) {
               return false;
            }

            // sometimes the user changes her date back and forth
            // using it as a loophole on the trial, assume the user
            // will reset their computer clock at least once every 
            // 3 months.
            if(sDate - DateTime.Now > new TimeSpan(120, 0, 0, 0, 0)) {
               return false;
            }

            _expire = sDate;
         }
         else {
            // normal mode
            _expire=null;
            _ldate=sDate;

         }

         // Notify that this value changed
         if(IsTrialChanged != null) {
            IsTrialChanged(null, EventArgs.Empty);
         }

         return true;
      }

      /// <summary>
      /// Logs the error stream.
      /// </summary>
      /// <param name="error">The error.</param>
      /// <returns></returns>
      private static BigInteger LogErrorStream(String error) {
         // The code is read as a base-29 number using this alphabet's order. For example, "wq" is
         // 1*29+0 = 29. A character outside the alphabet adds -1 as its digit rather than being
         // rejected.
         String baseCode = "qwertyuiopasdfgkzxcvnm2346789";
         BigInteger retVal = 0;
         foreach(char c in error) {
            retVal *= baseCode.Length;
            retVal += baseCode.IndexOf(c);
         }

         return retVal;
      }



      /// <summary>
      /// Updates the subscription status with UI.
      /// </summary>
      /// <param name="success">if set to <c>true</c> [success].</param>
      /// <param name="valid">if set to <c>true</c> [valid].</param>
      /// <param name="checkTime">The check time.</param>
      /// <param name="message">The message.</param>
      public static void UpdateSubscriptionStatusWithUI(out bool success, out bool valid, out DateTime checkTime, out string message) {
         bool successI = false;
         bool validI = false;
         DateTime timeI = DateTime.MinValue;
         string messageI = null;
         // Lambdas cannot capture out parameters, so the results go through locals and are copied
         // out after the dialog closes.
         WorkingDialog.ShowDialog<bool>("yaTimer", "Checking your yaTimer subscription status\nPlease wait", () => {
            UpdateSubscriptionStatusNoUI(out successI, out validI, out timeI, out messageI);
            return successI;
         });

         success = successI;
         valid = validI;
         checkTime = timeI;
         message = messageI;
      }

      /// <summary>
      /// Updates the status of the subscription.
      /// </summary>
      /// <param name="success">if set to <c>true</c> [success].</param>
      /// <param name="valid">if set to <c>true</c> [valid].</param>
      /// <param name="checkTime">The check time.</param>
      /// <param name="message">The message.</param>
      public static void UpdateSubscriptionStatusNoUI(out bool success, out bool valid, out DateTime checkTime, out string message) {
         try {
            // The request sends the stored key, the update version and the current UTC time in
            // round-trip format. A null key makes GetByteCount throw, which lands in the catch
            // below.
            string[] send = new string[] { ApplicationData.ReadValue("key", true), VersionForUpdate, DateTime.UtcNow.ToString("o") };
            int byteCount = 0;
            foreach(string part in send) {
               // Each part takes a 4-byte length plus its UTF-16 bytes; for example "2.1" takes 4
               // + 6 = 10 bytes. The extra 4 at 412 is the header.
               byteCount += (Encoding.Unicode.GetByteCount(part) + 4);
            }

            byte[] formatted = new byte[byteCount + 4];
            // The header must match what DecodeSubscriptionStatus checks on the reply: 0x7F, 1, 0,
            // 0.
            formatted[0] = 0x7F;
            formatted[1] = 1;
            formatted[2] = 0;
            formatted[3] = 0;
            int pos = 4;
            foreach(string part in send) {
               // Lengths are written in machine byte order by BitConverter, the same way ToInt32
               // reads them back when decoding.
               BitConverter.GetBytes(Encoding.Unicode.GetByteCount(part)).CopyTo(formatted, pos);

               byte[] data = Encoding.Unicode.GetBytes(part);
               data.CopyTo(formatted, pos + 4);
               pos += (data.Length + 4);
            }

            using(WebClient client = new WebClient()) {
               
               byte[] reply = client.UploadData("http://api.subscriptions.example/API/yaTimerSubscription.aspx", "POST", formatted);
               DecodeSubscriptionStatus(reply, send, out success, out valid, out checkTime, out message);
               // Only a reply that passed signature checks is cached. Activate later rebuilds
               // _subsMode from it and ages it by its check time.
               if(success) {
                  _configuration.WriteValue("lsc-id", Convert.ToBase64String(reply), ConfigurationLocation.LocalMachineThenCurrentUser, true);
                  if(valid) {
                     _subsMode = 1;
                  }
                  else {
                     _subsMode = 4;
                  }
               }
               else {
                  _subsMode = 5;
               }
            }
         }
         catch {
            success = false;
            valid = false;
            checkTime = DateTime.MinValue;
            message = null;
         }
      }

      /// <summary>
      /// Decodes the status of the subscription.
      /// </summary>
      /// <param name="binReply">The bin reply.</param>
      /// <param name="parts">The parts.</param>
      /// <param name="success">if set to <c>true</c> [success].</param>
      /// <param name="valid">if set to <c>true</c> [valid].</param>
      /// <param name="checkTime">The check time.</param>
      /// <param name="message">The message.</param>
      private static void DecodeSubscriptionStatus(byte[] binReply, string[] parts, out bool success, out bool valid, out DateTime checkTime, out string message) {
         try {
            // The outputs are reset first so every early return reports failure.
            success = false;
            valid = false;
            checkTime = DateTime.MinValue;
            message = null;

            // Byte 4 is the status byte, so at least five bytes are needed, and fields start at
            // offset 5.
            if(binReply.Length < 5
               || binReply[0] != 0x7F
               || binReply[1] != 1
               || binReply[2] != 0
               || binReply[3] != 0) {
               return;
            }

            int pos = 5;
            // Four length-prefixed UTF-16 fields follow: key, version, check time and message. Any
            // length running past the end stops decoding as a failure.
            for(int i = 0; i < 4; i++) {
               if((pos + 4) > binReply.Length) {
                  return;
               }

               int len = BitConverter.ToInt32(binReply, pos);
               pos += 4;
               string part;
               if(len == 0) {
                  part = String.Empty;
               }
               else {
                  if((pos + len) > binReply.Length) {
                     return;
                  }

                  part = Encoding.Unicode.GetString(binReply, pos, len);
               }

               if(parts != null) {
                  // For a live request, the first three fields must echo what was sent. The
                  // message field has no counterpart.
                  if(i < parts.Length && parts[i] != part) {
                     return;
                  }
               }

               switch(i) {
                  case 0:
                     // The reply must name the key stored now, so a cached reply stops counting
                     // once the key changes.
                     if(part != ApplicationData.ReadValue("key", true)) {
                        return;
                     }
                     break;

                  case 2:
                     // The time must be in round-trip ("o") format, or the parse throws into the
                     // catch.
                     checkTime = DateTime.ParseExact(part, "o", CultureInfo.InvariantCulture).ToUniversalTime();
                     break;

                  case 3:
                     message = part;
                     break;
               }

               pos += len;
            }

            // The signature is everything after the fourth field. It covers the header, the status
            // byte and all fields, meaning bytes 0 to pos-1.
            byte[] signature = new byte[binReply.Length - pos];
            Array.Copy(binReply, pos, signature, 0, signature.Length);

            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            // The public key comes from an embedded resource. The signature is PKCS#1 with SHA-1.
            using(Stream key = Assembly.GetExecutingAssembly().GetManifestResourceStream("MultiTimer.SCheck.key")) {
               using(StreamReader reader = new StreamReader(key)) {
                  rsa.FromXmlString(reader.ReadToEnd());
               }
            }

            RSAPKCS1SignatureDeformatter RSADeformatter = new RSAPKCS1SignatureDeformatter(rsa);
            RSADeformatter.SetHashAlgorithm("sha1");
            SHA1Managed sha1 = new SHA1Managed();
            if(!RSADeformatter.VerifySignature(sha1.ComputeHash(binReply, 0, pos), signature)) {
               return;
            }

            success = true;
            // valid is set only after the signature has verified; a status byte of 32 means valid.
            valid = (binReply[4] == 32);
         }
         catch {
            success = false;
            valid = false;
            checkTime = DateTime.MinValue;
            message = null;
         }
      }

      /// <summary>
      /// Gets the starter location.
      /// </summary>
      /// <value>The starter location.</value>
      public static String StarterLocation {
         get {
            return ReadValue("StarterLocation", false);
         }
      }

      /// <summary>
      /// Restarts this instance.
      /// </summary>
      public static void Restart() {
         // Shut down the whole process
         ((App)App.Current).StopApp();

         // Re-open
         Process.Start(StarterLocation);

         // Close the main window
         Application.Current.MainWindow.Close();
      }

      /// <summary>
      /// Gets a value indicating whether this instance can update.
      /// </summary>
      /// <value>
      ///   <c>true</c> if this instance can update; otherwise, <c>false</c>.
      /// </value>
      public static bool CanUpdate {
         get {
            if(_external) {
               return false;
            }

            // Registry.GetValue returns the default when the value name is missing, which allows
            // updating. It returns null when the Versions key itself is missing, which blocks
            // updating.
            String verUpdated = (String) Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\LorriNo\Versions", "yatimer", VersionForUpdate);
            return verUpdated == VersionForUpdate;
         }
      }

      /// <summary>
      /// Prepeares the external.
      /// </summary>
      /// <param name="path">The path.</param>
      /// <returns></returns>
      public static bool PrepeareExternal(String path) {
         if(_external) {
            return false;
         }

         // DO NOT let someone use this as a way to bypass the trial period
         if(IsTrial) {
            return false;
         }

         try {
            if(!Directory.Exists(path)) {
               Directory.CreateDirectory(path);
            }

            using(XmlWriter writer = XmlWriter.Create(Path.Combine(path, _appName + ".external"))) {
               writer.WriteStartElement(_appName);

               writer.WriteElementString("key", ReadValue("key", false));

               writer.WriteEndElement();
            }
            return true;
         }
         catch {
            return false;
         }
      }

      /// <summary>
      /// Gets a value indicating whether this instance is external.
      /// </summary>
      /// <value>
      /// 	<c>true</c> if this instance is external; otherwise, <c>false</c>.
      /// </value>
      public static bool IsExternal {
         get {
            return _external;
         }
      }
      /// <summary>
      /// Gets a value indicating whether [automatic update enabled].
      /// </summary>
      /// <value><c>true</c> if [automatic update enabled]; otherwise, <c>false</c>.</value>
      public static bool AutoUpdateEnabled {
         get {
            // Only the exact text "false" disables this, so a missing value means enabled.
            return ReadValue("AutoUpdateEnabled", false) != "false";
         }
         set {
            WriteValue("AutoUpdateEnabled", value ? "true" : "false", ConfigurationLocation.LocalMachineThenCurrentUser, false);
         }
      }

      /// <summary>
      /// Gets or sets the update freq.
      /// </summary>
      /// <value>The update freq.</value>
      public static int UpdateFreq {
         get {
            int freq;
            if(!Int32.TryParse(ReadValue("UpdateFreq", false), NumberStyles.Integer, CultureInfo.InvariantCulture, out freq)) {
               // A missing or non-integer value gives 7.
               freq = 7;
            }
            return freq;
         }
         set {
            WriteValue("UpdateFreq", value.ToString(CultureInfo.InvariantCulture), ConfigurationLocation.LocalMachineThenCurrentUser, true);
         }
      }

      /// <summary>
      /// Gets or sets the last update check.
      /// </summary>
      /// <value>The last update check.</value>
      public static DateTime? LastUpdateCheck {
         get {
            DateTime lucTemp;
            // The value is written and parsed with the invariant culture so that both sides agree.
            // Unparseable text gives null.
            if(!DateTime.TryParse(ReadValue("LastUpdateCheck", false), CultureInfo.InvariantCulture, DateTimeStyles.None, out lucTemp)) {
               return null;
            }

            return lucTemp;
         }
         set {
            // Assigning null leaves the stored value unchanged.
            if(value == null) {
               return;
            }

            WriteValue("LastUpdateCheck", value.Value.ToString(CultureInfo.InvariantCulture), ConfigurationLocation.LocalMachineThenCurrentUser, false);
         }
      }

      /// <summary>
      /// Gets the files location.
      /// </summary>
      /// <value>The files location.</value>
      public static String FilesLocation {
         get {
            return _filesLocation;
         }
      }

      /// <summary>
      /// Gets or sets the close action.
      /// </summary>
      /// <value>The close action.</value>
      public static CloseAndMinimizeAction CloseAction {
         get {
            String s = ReadValue("CloseAction", true);
            if(String.IsNullOrEmpty(s)) {
               return CloseAndMinimizeAction.Close;
            }

            try {
               // Enum.Parse is case-sensitive and also accepts numeric text. Anything it rejects
               // gives Close.
               return (CloseAndMinimizeAction) Enum.Parse(typeof(CloseAndMinimizeAction), s);
            }
            catch {
               return CloseAndMinimizeAction.Close;
            }
         }
         set {
            WriteValue("CloseAction", value.ToString(), ConfigurationLocation.AlwaysCurrentUser, true);
         }
      }

      /// <summary>
      /// Gets or sets the minimize action.
      /// </summary>
      /// <value>The minimize action.</value>
      public static CloseAndMinimizeAction MinimizeAction {
         get {
            String s = ReadValue("MinimizeAction", true);
            if(String.IsNullOrEmpty(s)) {
               return CloseAndMinimizeAction.TrayIcon;
            }

            try {
               return (CloseAndMinimizeAction) Enum.Parse(typeof(CloseAndMinimizeAction), s);
            }
            catch {
               return CloseAndMinimizeAction.TrayIcon;
            }
         }
         set {
            WriteValue("MinimizeAction", value.ToString(), ConfigurationLocation.AlwaysCurrentUser, true);
         }
      }

      /// <summary>
      /// Gets or sets a value indicating whether [first time minimize].
      /// </summary>
      /// <value><c>true</c> if [first time minimize]; otherwise, <c>false</c>.</value>
      public static bool FirstTimeMinimize {
         get {
            return ReadValue("FirstTime", true) != "1";
         }
         set {
            // The assigned value is ignored; any assignment records that the first minimize
            // happened.
            WriteValue("FirstTime", "1", ConfigurationLocation.AlwaysCurrentUser, true);
         }
      }

      /// <summary>
      /// Gets or sets the report settings.
      /// </summary>
      /// <value>The report settings.</value>
      public static ReportSettings ReportSettings {
         get {
            // A trial always gets trial report settings, whatever is stored.
            if(IsTrial) {
               return new TrialReportSettings();
            }

            String s = ReadValue("ReportCustomization", true);
            if(!String.IsNullOrEmpty(s)) {
               try {
                  return CustomReportSettings.Parse(s);
               }
               catch {
               }
            }

            return new DefaultReportSettings();
         }
         set {
            // Only custom settings are stored; assigning any other kind does nothing.
            CustomReportSettings crs = value as CustomReportSettings;
            if(crs == null) {
               return;
            }

            WriteValue("ReportCustomization", crs.ToInvariantString(), ConfigurationLocation.AlwaysCurrentUser, true);
         }
      }

      /// <summary>
      /// Gets or sets the page setup.
      /// </summary>
      /// <value>The page setup.</value>
      public static String PageSetup {
         get {
            return ReadValue("PageSetup", true);
         }
         set {
            WriteValue("PageSetup", value, ConfigurationLocation.AlwaysCurrentUser, true);
         }
      }

      /// <summary>
      /// Gets or sets the last report.
      /// </summary>
      /// <value>The last report.</value>
      public static String LastReport {
         get {
            return ReadValue("LastReport", true);
         }
         set {
            WriteValue("LastReport", value, ConfigurationLocation.AlwaysCurrentUser, true);
         }
      }
      /// <summary>
      /// Gets or sets the main window position.
      /// </summary>
      /// <value>The main window position.</value>
      public static String MainWindowPosition {
         get {
            return ReadValue("MainWindowPosition", true);
         }
         set {
            WriteValue("MainWindowPosition", value, ConfigurationLocation.AlwaysCurrentUser, true);
         }
      }
      /// <summary>
      /// Gets or sets a value indicating whether [stop on screen saver].
      /// </summary>
      /// <value><c>true</c> if [stop on screen saver]; otherwise, <c>false</c>.</value>
      public static bool StopOnScreenSaver {
         get {
            return ReadValue("StopOnScreenSaver", true) == "true";
         }
         set {
            WriteValue("StopOnScreenSaver", value ? "true" : "false", ConfigurationLocation.AlwaysCurrentUser, true);
            OnStartStopOnScreenSaverChanged();
         }
      }
      /// <summary>
      /// Gets or sets a value indicating whether [start on screen saver].
      /// </summary>
      /// <value><c>true</c> if [start on screen saver]; otherwise, <c>false</c>.</value>
      public static bool StartOnScreenSaver {
         get {
            return ReadValue("StartOnScreenSaver", true) == "true";
         }
         set {
            WriteValue("StartOnScreenSaver", value ? "true" : "false", ConfigurationLocation.AlwaysCurrentUser, true);
            OnStartStopOnScreenSaverChanged();
         }
      }



      /// <summary>
      /// Compares the key.
      /// </summary>
      /// <param name="otherKey">The other key.</param>
      /// <returns></returns>
      public static bool CompareKey(string otherKey) {
         return ReadValue("key", true) == otherKey;
      }

      /// <summary>
      /// Gets or sets a value indicating whether [portable sync enabled].
      /// </summary>
      /// <value><c>true</c> if [portable sync enabled]; otherwise, <c>false</c>.</value>
      public static Boolean PortableSyncEnabled {
         get {
            try {
               if(ReadValue("PortableSyncEnabled", false) == "true") {
                  return true;
               }
               return false;
            }
            catch {
               return false;
            }
         }
         set {
            WriteValue("PortableSyncEnabled", value ? "true" : "false", ConfigurationLocation.AlwaysCurrentUser, false);
         }
      }

      /// <summary>
      /// Gets or sets a value indicating whether [remember portable location].
      /// </summary>
      /// <value>
      ///   <c>true</c> if [remember portable location]; otherwise, <c>false</c>.
      /// </value>
      public static Boolean RememberPortableLocation {
         get {
            try {
               if(ReadValue("RememberPortableLocation", false) == "true") {
                  return true;
               }
               return false;
            }
            catch {
               return false;
            }
         }
         set {
            WriteValue("RememberPortableLocation", value ? "true" : "false", ConfigurationLocation.AlwaysCurrentUser, false);
         }
      }

      /// <summary>
      /// Gets or sets the portable location.
      /// </summary>
      /// <value>The portable location.</value>
      public static String PortableLocation {
         get {
            return ReadValue("PortableLocation", false);
         }
         set {
            WriteValue("PortableLocation", value, ConfigurationLocation.AlwaysCurrentUser, false);
         }
      }

      /// <summary>
      /// Gets or sets a value indicating whether [always show tray icon].
      /// </summary>
      /// <value>
      /// 	<c>true</c> if [always show tray icon]; otherwise, <c>false</c>.
      /// </value>
      public static bool AlwaysShowTrayIcon {
         get {
            return ReadValue("AlwaysShowTrayIcon", true) == "true";
         }
         set {
            WriteValue("AlwaysShowTrayIcon", value ? "true" : "false", ConfigurationLocation.AlwaysCurrentUser, true);

            OnTrayIconChange();
         }
      }

      /// <summary>
      /// Gets or sets a value indicating whether [always pop up countdown balloon].
      /// </summary>
      /// <value>
      /// 	<c>true</c> if [always pop up countdown balloon]; otherwise, <c>false</c>.
      /// </value>
      public static Boolean AlwaysPopUpCountdownBalloon {
         get {
            // Only "false" turns this off, so a missing value means on.
            return ReadValue("AlwaysPopUpCountdownBalloon", true) != "false";
         }
         set {
            WriteValue("AlwaysPopUpCountdownBalloon", value ? "true" : "false", ConfigurationLocation.AlwaysCurrentUser, true);
         }
      }

      /// <summary>
      /// Occurs when [tray icon change].
      /// </summary>
      public static event EventHandler TrayIconChange;
      /// <summary>
      /// Called when [tray icon change].
      /// </summary>
      private static void OnTrayIconChange() {
         if(TrayIconChange != null) {
            TrayIconChange(null, EventArgs.Empty);
         }
      }
      /// <summary>
      /// Occurs when [hotkey change].
      /// </summary>
      public static event EventHandler HotkeyChange;
      /// <summary>
      /// Called when [hotkey change].
      /// </summary>
      private static void OnHotkeyChange() {
         if(HotkeyChange != null) {
            HotkeyChange(null, EventArgs.Empty);
         }
      }

      /// <summary>
      /// Gets the hotkeys.
      /// </summary>
      /// <param name="show">The show.</param>
      /// <param name="list">The list.</param>
      /// <param name="stop">The stop.</param>
      public static void GetHotkeys(out HotkeysData show, out HotkeysData list, out HotkeysData stop, out HotkeysData restart) {
         show = ReadHotkey("HotkeyShow",
            new HotkeysData {
               Key = System.Windows.Input.Key.R,
               Modifiers = GlobalHotkeyManager.KeyModifiers.Control,
            });

         list = ReadHotkey("HotkeyList",
            new HotkeysData {
               Key = System.Windows.Input.Key.L,
               Modifiers = GlobalHotkeyManager.KeyModifiers.Control,
            });

         stop = ReadHotkey("HotkeyStop",
            new HotkeysData {
               Key = System.Windows.Input.Key.P,
               Modifiers = GlobalHotkeyManager.KeyModifiers.Control,
            });

         restart = ReadHotkey("HotkeyRestart",
            new HotkeysData {
               Key = System.Windows.Input.Key.U,
               Modifiers = GlobalHotkeyManager.KeyModifiers.Control,
            });
      }

      /// <summary>
      /// Sets the hotkeys.
      /// </summary>
      /// <param name="show">The show.</param>
      /// <param name="list">The list.</param>
      /// <param name="stop">The stop.</param>
      public static void SetHotkeys(HotkeysData show, HotkeysData list, HotkeysData stop, HotkeysData restart) {
         WriteHotKey("HotkeyShow", show);
         WriteHotKey("HotkeyList", list);
         WriteHotKey("HotkeyStop", stop);
         WriteHotKey("HotkeyRestart", restart);

         OnHotkeyChange();
      }

      /// <summary>
      /// Reads the hotkey.
      /// </summary>
      /// <param name="valueName">Name of the value.</param>
      /// <param name="defaultValue">The default value.</param>
      /// <returns></returns>
      private static HotkeysData ReadHotkey(String valueName, HotkeysData defaultValue) {
         String                s = ReadValue(valueName, true);
         if(String.IsNullOrEmpty(s)) {
            return defaultValue;
         }

         // This should be three values sepparated by |, Enabled|Key|Modifier
         String[]              values = s.Split('|');
         if(values.Length != 3) {
            return defaultValue;
         }

         // Enabled?
         HotkeysData           data = new HotkeysData();
         if(values[0] == "0") {
            data.Enabled = false;
         }
         else if(values[0] == "1") {
            data.Enabled = true;
         }
         else {
            return defaultValue;
         }

         // Key number
         Int32                 keyI;
         if(!Int32.TryParse(values[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out keyI)) {
            return defaultValue;
         }

         // Modifiers
         Int32                 modI;
         if(!Int32.TryParse(values[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out modI)) {
            return defaultValue;
         }

         // The numbers are cast without range checks, so undefined Key or modifier values pass
         // through.
         data.Key = (Key) keyI;
         data.Modifiers = (GlobalHotkeyManager.KeyModifiers) modI;
         return data;
      }

      /// <summary>
      /// Writes the hot key.
      /// </summary>
      /// <param name="valueName">Name of the value.</param>
      /// <param name="hotkey">The hotkey.</param>
      private static void WriteHotKey(String valueName, HotkeysData hotkey) {
         // write the string first with a 0/1, then Key then Modifiers, seperated by a pipe |
         WriteValue(valueName, (hotkey.Enabled ? "1|" : "0|") + ((Int32)hotkey.Key).ToString(CultureInfo.InvariantCulture) + "|" + ((Int32)hotkey.Modifiers).ToString(CultureInfo.InvariantCulture), ConfigurationLocation.AlwaysCurrentUser, true);
      }
      /// <summary>
      /// Gets a value indicating whether [ask for comments on start].
      /// </summary>
      /// <value>
      /// 	<c>true</c> if [ask for comments on start]; otherwise, <c>false</c>.
      /// </value>
      public static bool AskForCommentsOnStart {
         get {
            return ReadValue("AskForComment", true) == "Start";
         }
      }
      /// <summary>
      /// Gets a value indicating whether [ask for comment on stop].
      /// </summary>
      /// <value>
      /// 	<c>true</c> if [ask for comment on stop]; otherwise, <c>false</c>.
      /// </value>
      public static bool AskForCommentOnStop {
         get {
            return ReadValue("AskForComment", true) == "Stop";
         }
      }

      /// <summary>
      /// Gets or sets a value indicating whether [ask for comment].
      /// </summary>
      /// <value><c>true</c> if [ask for comment]; otherwise, <c>false</c>.</value>
      public static int AskForCommentOn {
         get {
            switch(ReadValue("AskForComment", true)) {
               case "Start":
                  return 1;
               case "Stop":
                  return 2;
               default:
                  return 0;
            }
         }
         set {
            String v;

            // 1 is stored as "Start" and 2 as "Stop". Any other number is stored as "Never", which
            // reads back as 0.
            switch(value) {
               case 2:
                  v = "Stop";
                  break;

               case 1:
                  v = "Start";
                  break;

               default:
                  v = "Never";
                  break;
            }

            WriteValue("AskForComment", v, ConfigurationLocation.AlwaysCurrentUser, true);
         }
      }

      public static Boolean OneMoreTime {
         get {
            // This is false once used in this process. Otherwise it is true unless an expired
            // trial already has the stored "7" marker.
            return (!_omtMode) && (!IsTrial || !HasExpired || ReadValue("OmtMode", false) != "7");
         }
         set {
            // The in-memory flag is set even when external mode drops the write below.
            _omtMode = true;
            WriteValue("OmtMode", "7", ConfigurationLocation.LocalMachineThenCurrentUser, false);
         }
      }

      public static bool DontShowStartupMessage {
         get {
            return ReadValue("DontShowStartupMessage", true) == "true";
         }
         set {
            WriteValue("DontShowStartupMessage", value ? "true" : "false", ConfigurationLocation.AlwaysCurrentUser, true);
         }
      }

      public static bool UseDebugUrls {
         get {
            return ReadValue("UseDebugUrls", true) == "true";
         }
      }

      /// <summary>
      /// Occurs when [start stop on screen saver changed].
      /// </summary>
      public static event EventHandler StartStopOnScreenSaverChanged;
      /// <summary>
      /// Called when [start stop on screen saver changed].
      /// </summary>
      private static void OnStartStopOnScreenSaverChanged() {
         if(StartStopOnScreenSaverChanged != null) {
            StartStopOnScreenSaverChanged(null, EventArgs.Empty);
         }
      }

      public class HotkeysData {
         public Boolean Enabled;
         public Key Key;
         public GlobalHotkeyManager.KeyModifiers Modifiers;
      }

      public static bool RequestActivationCode(Window uiOwner) {
         return
            GetString.ShowDialog(uiOwner,
                  "Enter Activation Code",
                  "Please enter your activation code,\nYou should receive your activation code in an e-mail after buying a license",
                  "Activation Code:",
                  String.Empty,
                  "If you have any problems with activation please contact us at: support@timer-vendor.example",
                  (GetString sender, String newCode) => {
                     if(ApplicationData.ActivateNewCode(newCode)) {
                        // Messages are shown only for non-subscription keys, while _subsMode is
                        // still 0.
                        if(SubscriptionMode <= 0) {
                           if(!ApplicationData.IsTrial) {
                              MessageBox.Show(sender, "Thank you for activating " + _appName, "Application Activated", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                           }
                           else {
                              MessageBox.Show(sender, "Your trial period has been extended", "Trial Extended", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                           }
                        }
                        return true;
                     }
                     else {
                        MessageBox.Show(sender, "The activation code is incorrect,\nPlease make sure you typed it in correctly", "Activation Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                        return false;
                     }
                  }) != null;
      }


      public static IConfigProvider ConfigurationProvider {
         get {
            return _configuration;
         }
      }

      public static DateTime LDate {
         get {
            return _ldate;
         }
      }
   }
}
