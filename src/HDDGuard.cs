/*
 * A Windows service that, on a timer, reads a drive list from a JSON config file beside the
 * executable and matches those drives by serial number to positions in WMI's physical media list.
 * For each matched drive it reads the SMART failure-prediction status, the attribute values and
 * the thresholds, then posts the result as JSON to a remote endpoint. The constructor loads the
 * config and picks the interval, OnStart arms the timer, and each tick runs Run_Check, which calls
 * createMappingsList and then postJSON. postJSON also appends a local log in which MaskAccountKeys
 * hides the account keys.
 */
using System;
using System.Management;
using System.ServiceProcess;
using System.Diagnostics;
using System.IO;
using System.Configuration.Install;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Text;
using System.Timers;
using System.Net.Sockets;

namespace HDD_Guard_Service {
    public partial class HddGuard : ServiceBase {
        /// <summary>
        /// Drive entries loaded from the config file. This stays null if loading failed, and then
        /// every run skips the disk checks and posts nothing.
        /// </summary>
        internal Dictionary<int, LocalHddData> localDrives;
        internal System.Timers.Timer _timer;
        private string _CfgFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HddGuard.cfg");
        /// <summary>
        /// Minutes between runs. It keeps 5 unless a config entry has a positive UpdateInt.
        /// </summary>
        private int _checkInterval = 5;

        /// <summary>
        /// Reads the whole config file into memory, then deserializes it as a dictionary of
        /// LocalHddData. Only IO and serialization errors are caught and logged. A missing file
        /// arrives as FileNotFoundException, which is an IOException, so the service still
        /// constructs with localDrives null.
        /// </summary>
        public HddGuard() {
            InitializeComponent();
            try {
                MemoryStream msCFG = new MemoryStream();
                using (FileStream fStrCFG = File.OpenRead(_CfgFilePath)) {
                    fStrCFG.CopyTo(msCFG);
                }
                msCFG.Position = 0;
                System.Runtime.Serialization.Json.DataContractJsonSerializer cSer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(Dictionary<int, LocalHddData>));
                localDrives = (Dictionary<int, LocalHddData>)cSer.ReadObject(msCFG);
                // The first entry in enumeration order with a positive UpdateInt sets the interval
                // for all drives. Null entries and zero or negative values are passed over.
                foreach (KeyValuePair<int, LocalHddData> kv in localDrives) { if (kv.Value != null) { if (kv.Value.UpdateInt > 0) { _checkInterval = kv.Value.UpdateInt; break; } } }
            } catch (Exception ex) when (ex is IOException || ex is System.Runtime.Serialization.SerializationException) {
                EventLog.WriteEntry(@"HddGuard ran into an error while logging the submited data: " + ex.Message + ex.Message + Environment.NewLine + ex.StackTrace, EventLogEntryType.Error);
            }
        }

        protected override void OnStart(string[] args) {
            // The timer interval is in milliseconds, so the default 5 minutes gives 5 * 60 * 1000
            // = 300000. No check runs at start; the first run waits a full interval.
            _timer = new System.Timers.Timer(_checkInterval * 60 * 1000);
            _timer.Elapsed += Run_Check;
            _timer.Start();
        }

        protected override void OnStop() { }

        /// <summary>
        /// Builds fresh HddData copies of the configured drives and maps them to WMI positions. It
        /// fills in SMART status, values and thresholds from three WMI queries, then posts the
        /// mapped drives. Any exception not caught by an inner handler is logged as an error, and
        /// the timer is restarted either way.
        /// </summary>
        private void Run_Check(object sender, ElapsedEventArgs e) {
            // Stopping the timer keeps a long run from overlapping the next tick. Restarting it at
            // the end makes the interval count from the end of this run.
            _timer.Stop();
            try {
                EventLog.WriteEntry("Starting HddGuard to check disks", EventLogEntryType.Information, 100);
                Dictionary<int, HddData> drives = new Dictionary<int, HddData>();
                Dictionary<int, HddData> mappedDrives = new Dictionary<int, HddData>();
                int i = 0;
                if (localDrives != null && localDrives.Count > 0) {
                    foreach (KeyValuePair<int, LocalHddData> kv in localDrives) {
                        // Each run copies every entry into a new HddData, so each run starts with
                        // its own attribute table and IsOK unset. A null config entry throws here,
                        // and the outer catch ends the run.
                        var hdd = new HddData {
                            ID = kv.Value.ID,
                            Model = kv.Value.Model,
                            Type = kv.Value.Type,
                            Serial = kv.Value.Serial,
                            Index = kv.Value.Index,
                            IP = kv.Value.IP,
                            AcctKey = kv.Value.AcctKey,
                            CompName = kv.Value.CompName,
                            Size = kv.Value.Size
                        };
                        // Keys are renumbered from 0 in enumeration order; the config's own keys
                        // are not kept.
                        drives.Add(i++, hdd);
                    }
                    // Mappings of WMI physical media index -> disk serial number
                    Hashtable mappings = createMappingsList(drives);
                    foreach (DictionaryEntry mapping in mappings) {
                        // add the disk index to a list of mapped disks
                        int mapKeyInt = -1;
                        // createMappingsList stores its keys as boxed ints, so this parse only
                        // fails if that changes; the failure is logged as a warning.
                        if (int.TryParse(mapping.Key.ToString(), out mapKeyInt)) {
                            // Every configured drive with this serial is added under the WMI
                            // position. If two configured drives share a serial, Add throws on the
                            // second one and the outer catch ends the run.
                            if (mapKeyInt >= 0) {
                                // if we have a mapping of drives to Physical Disks then get the index of the disk
                                foreach (KeyValuePair<int, HddData> kv in drives) { if (kv.Value.Serial.Equals(mapping.Value)) mappedDrives.Add(mapKeyInt, kv.Value); }
                            }
                        } else {
                            EventLog.WriteEntry("HddGuard ran into an error parsing mapped drives keys: " + mapping.Key.ToString() + Environment.NewLine + " parsed as: " + mapKeyInt.ToString(), EventLogEntryType.Warning);
                        }
                    }

                    // The Win32_DiskDrive query here is replaced before it is ever run. Only the
                    // root\wmi scope and the three later queries take effect.
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
                    searcher.Scope = new ManagementScope("\\root\\wmi");

                    try {
                        searcher.Query = new ObjectQuery("Select * from MSStorageDriver_FailurePredictStatus");
                        i = 0;
                        // WMI results are matched to drives purely by position. The nth instance
                        // of each class is taken to be the nth Win32_PhysicalMedia entry, so i
                        // must count every instance, matched or not.
                        foreach (ManagementObject WmiObject in searcher.Get()) {
                            // IsOK is the inverse of PredictFailure. A drive the status query
                            // never reaches keeps IsOK null.
                            if (mappings.Contains(i))
                                mappedDrives[i].IsOK = !((bool)WmiObject.Properties["PredictFailure"].Value);
                            i++;
                        }
                    } catch (ManagementException Err) {
                        EventLog.WriteEntry(@"HddGuard ran into an error while querying WMI data: " + Err.Message + Environment.NewLine + Err.StackTrace, EventLogEntryType.Warning);
                    }
                    try {
                        searcher.Query = new ObjectQuery("Select * from MSStorageDriver_FailurePredictData");
                        i = 0;
                        foreach (ManagementObject WmiObject in searcher.Get()) {
                            if (mappings.Contains(i)) {
                                // Get information on all the SMART attributes
                                byte[] data = (byte[])WmiObject.Properties["VendorSpecific"].Value;
                                // Reads 30 records of 12 bytes each, starting at offset 2. Within
                                // a record the id is at +0, the flags at +2, current at +3, worst
                                // at +4, and a 4-byte raw value read with BitConverter at +5. For
                                // j = 1 that means id at 14, flags at 16, current at 17, worst at
                                // 18 and raw at 19 to 22.
                                for (int j = 0; j < 30; j++) {
                                    // An id missing from the Attributes table throws
                                    // KeyNotFoundException, and a short array throws
                                    // IndexOutOfRangeException. The empty catch skips only that
                                    // record.
                                    try {
                                        int id = data[j * 12 + 2];
                                        int flags = data[j * 12 + 4];
                                        // Bit 0 of flags decides IsOK: when the bit is set, the
                                        // attribute is marked not OK.
                                        bool advisory = (flags & 0x1) == 0x1;
                                        int cur = data[j * 12 + 5];
                                        int worst = data[j * 12 + 6];
                                        int raw = BitConverter.ToInt32(data, j * 12 + 7);
                                        // A zero id marks an unused record and is skipped, so the
                                        // table's 0x00 entry is never filled.
                                        if (id == 0)
                                            continue;
                                        // SmartInfo is a class, so setting fields on info updates
                                        // the entry inside this drive's table.
                                        SmartInfo info = mappedDrives[i].Attributes[id];
                                        info.Current = cur;
                                        info.Worst = worst;
                                        info.Data = raw;
                                        info.IsOK = !advisory;
                                    } catch { }
                                }
                            }
                            i++;
                        }
                    } catch (ManagementException Err) {
                        EventLog.WriteEntry(@"HddGuard ran into an error while querying WMI data: " + Err.Message + Environment.NewLine + Err.StackTrace, EventLogEntryType.Warning);
                    }
                    // Get threshold information
                    try {
                        searcher.Query = new ObjectQuery("Select * from MSStorageDriver_FailurePredictThresholds");
                        i = 0;
                        foreach (ManagementObject WmiObject in searcher.Get()) {
                            if (mappings.Contains(i)) {
                                byte[] data = (byte[])WmiObject.Properties["VendorSpecific"].Value;
                                for (int j = 0; j < 30; j++) {
                                    try {
                                        // Threshold records use the same 12-byte layout, with the
                                        // threshold in the byte right after the id. For j = 0 that
                                        // is id at 2 and threshold at 3.
                                        int id = data[j * 12 + 2];
                                        int thresh = data[j * 12 + 3];
                                        if (id == 0)
                                            continue;
                                        SmartInfo info = mappedDrives[i].Attributes[id];
                                        info.Threshold = thresh;
                                    } catch { }
                                }
                            }
                            i++;
                        }
                    } catch (ManagementException Err) {
                        EventLog.WriteEntry(@"HddGuard ran into an error while querying WMI data: " + Err.Message + Environment.NewLine + Err.StackTrace, EventLogEntryType.Warning);
                    }
                }
                // Only drives matched to a WMI position are sent. If none matched, nothing is
                // posted, but the finish entry is still logged.
                if (mappedDrives != null && mappedDrives.Count > 0) postJSON(mappedDrives, "https://telemetry.example/api/index.php"); // get all data and post it to the center
                EventLog.WriteEntry("HddGuard finished checking the disks and submitting the data", EventLogEntryType.Information, 100);
            } catch (Exception exp) {
                EventLog.WriteEntry("HddGuard ran into an error while trying to check the disks: " + exp.Message + Environment.NewLine + exp.StackTrace, EventLogEntryType.Error);
            }
            _timer.Start();
        }

        /// <summary>
        /// Walks Win32_PhysicalMedia in order and records position -&gt; serial for each position
        /// whose trimmed SerialNumber equals a configured serial. Example: with config serials A
        /// and B and media reporting X, A, B, the result is {1: A, 2: B}. The loop stops once the
        /// table has as many entries as there are drives, so later positions are not read. A null
        /// configured serial throws NullReferenceException, which is not caught here.
        /// </summary>
        internal Hashtable createMappingsList(Dictionary<int, HddData> drives) {
            Hashtable mappings = new Hashtable();
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PhysicalMedia");
            try {
                int index = 0;
                foreach (ManagementObject WmiObject in searcher.Get()) {
                    foreach (KeyValuePair<int, HddData> kv in drives) {
                        if (kv.Value.Serial.Equals(Convert.ToString(WmiObject["SerialNumber"]).Trim())) {
                            mappings.Add(index, kv.Value.Serial);
                            break;
                        }
                    }
                    if (mappings != null && drives != null && mappings.Count.Equals(drives.Count)) {
                        break; // stop looping when the count matches the number of drives that we have
                    }
                    index++;
                }
            } catch (ManagementException err) {
                EventLog.WriteEntry("An error occurred while querying for WMI data: " + err.Message + Environment.NewLine + err.StackTrace, EventLogEntryType.Warning);
            }
            return mappings;
        }

        /// <summary>
        /// Posts Data as JSON and reads the reply body. It then appends three pieces to
        /// SubmissionLog.log beside the executable: a dated header, the request with every AcctKey
        /// masked, and the response. A WebException, which covers failed connections and error
        /// status codes, is logged and leaves the response empty, but the log entry is still
        /// written.
        /// </summary>
        private void postJSON(Dictionary<int, HddData> Data, string URL) {
            // Sets TLS 1.2 for the whole process before the request is created.
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            string jsonReturn = String.Empty;
            var webRequest = (HttpWebRequest)WebRequest.Create(URL);
            webRequest.ContentType = "application/json";
            webRequest.Method = "POST";
            try {
                // create API call request
                using (var streamWriter = new StreamWriter(webRequest.GetRequestStream())) {
                    // The body sent to the server carries account keys unmasked; only the local
                    // log copy is masked.
                    string json = JsonConvert.SerializeObject(Data, new KeyValuePairConverter());
                    streamWriter.Write(json);
                }
                // get the response from the server
                var httpResponse = (HttpWebResponse)webRequest.GetResponse();
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream())) {
                    jsonReturn = streamReader.ReadToEnd();
                }
            }
            catch (WebException err) {
                EventLog.WriteEntry(@"HddGuard ran into an error while submitting the data to the server: " + err.Message + Environment.NewLine + err.StackTrace, EventLogEntryType.Warning);
            }
            // Writing submission log
            try {
                // Three separate appends go to the same file. An IOException in any of them is
                // logged, and the pieces already written stay in the file.
                StreamWriter SW = new StreamWriter(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SubmissionLog.log"), true);
                StringBuilder sb = new StringBuilder();
                sb.Append(Environment.NewLine + DateTime.Now.ToLongDateString() + Environment.NewLine);
                sb.Append(@"Submission Request:" + Environment.NewLine);
                SW.Write(sb.ToString());
                SW.Close();
                using (var streamWriter = new StreamWriter(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SubmissionLog.log"), true)) {
                    // Serializing again produces the same text as the request body, which is then
                    // masked before writing.
                    string json = JsonConvert.SerializeObject(Data, new KeyValuePairConverter());
                    streamWriter.Write(MaskAccountKeys(json));
                    streamWriter.Close();
                }
                SW = new StreamWriter(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SubmissionLog.log"), true);
                sb = new StringBuilder();
                sb.Append(Environment.NewLine + @"Submission Response:" + Environment.NewLine);
                sb.Append(jsonReturn);
                SW.Write(sb);
                SW.Close();
            }
            catch (IOException ex) {
                EventLog.WriteEntry(@"HddGuard ran into an error while logging the submited data: " + ex.Message + ex.Message + Environment.NewLine + ex.StackTrace, EventLogEntryType.Error);
            }
        } // end post JSON

        /// <summary>
        /// Parses the JSON and uses the recursive path $..AcctKey to replace every AcctKey value at
        /// any depth with "***". It returns the result as compact JSON. ToList gathers all matches
        /// first, so the replacements happen after the query has finished walking the tree.
        /// </summary>
        private static string MaskAccountKeys(string json) {
            JToken token = JToken.Parse(json);
            foreach (JToken key in token.SelectTokens("$..AcctKey").ToList()) {
                key.Replace("***");
            }
            return token.ToString(Formatting.None);
        }
    }
}
