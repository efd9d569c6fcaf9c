/*
 * Data shapes for the service. LocalHddData is one drive entry read from the config file, and
 * HddData adds a SMART attribute table and an overall status for one run. SmartInfo holds one
 * attribute's readings. All three are serialized to JSON when the data is posted and logged.
 */
using System.Collections.Generic;

namespace HDD_Guard_Service {
    /// <summary>
    /// One configured drive. Serial is what links it to WMI. UpdateInt, in minutes, is only read
    /// from the first entry in enumeration order where it is positive.
    /// </summary>
    public class LocalHddData {
        public LocalHddData() { }
        /// <summary>
        /// Sent to the server as is, and replaced by *** only in the local log.
        /// </summary>
        public string AcctKey { get; set; }
        public int Index { get; set; }
        public string ID { get; set; }
        public string Model { get; set; }
        public string Type { get; set; }
        public string Serial { get; set; }
        public double Size { get; set; }
        public string CompName { get; set; }
        public string IP { get; set; }
        public int UpdateInt { get; set; }
    } // end local hdd data

    /// <summary>
    /// The Attributes initializer runs per object, so each drive gets its own dictionary and
    /// SmartInfo objects. Filling one drive's table never touches another's.
    /// </summary>
    public class HddData : LocalHddData {
        /// <summary>
        /// Keyed by SMART attribute id. Ids read from the drive that are not listed here are
        /// dropped by the parsing loop, and listed ids the drive never reports stay at zero.
        /// </summary>
        public Dictionary<int, SmartInfo> Attributes = new Dictionary<int, SmartInfo> {
            { 0x00, new SmartInfo("Invalid") },
            { 0x01, new SmartInfo("Raw read error rate") },
            { 0x02, new SmartInfo("Throughput performance") },
            { 0x03, new SmartInfo("Spinup time") },
            { 0x04, new SmartInfo("Start/Stop count") },
            { 0x05, new SmartInfo("Reallocated sector count") },
            { 0x06, new SmartInfo("Read channel margin") },
            { 0x07, new SmartInfo("Seek error rate") },
            { 0x08, new SmartInfo("Seek timer performance") },
            { 0x09, new SmartInfo("Power-on hours count") },
            { 0x0A, new SmartInfo("Spinup retry count") },
            { 0x0B, new SmartInfo("Calibration retry count") },
            { 0x0C, new SmartInfo("Power cycle count") },
            { 0x0D, new SmartInfo("Soft read error rate") },
            { 0xAD, new SmartInfo("SSD Wear Leveling Count") },
            { 0xB5, new SmartInfo("Program Fail Count Total") },
            { 0xB6, new SmartInfo("Erase Fail Count") },
            { 0xB8, new SmartInfo("End-to-End error") },
            { 0xBE, new SmartInfo("Airflow Temperature") },
            { 0xBF, new SmartInfo("G-sense error rate") },
            { 0xC0, new SmartInfo("Power-off retract count") },
            { 0xC1, new SmartInfo("Load/Unload cycle count") },
            { 0xC2, new SmartInfo("HDD temperature") },
            { 0xC3, new SmartInfo("Hardware ECC recovered") },
            { 0xC4, new SmartInfo("Reallocation count") },
            { 0xC5, new SmartInfo("Current pending sector count") },
            { 0xC6, new SmartInfo("Offline scan uncorrectable count") },
            { 0xC7, new SmartInfo("UDMA CRC error rate") },
            { 0xC8, new SmartInfo("Write error rate") },
            { 0xC9, new SmartInfo("Soft read error rate") },
            { 0xCA, new SmartInfo("Data Address Mark errors") },
            { 0xCB, new SmartInfo("Run out cancel") },
            { 0xCC, new SmartInfo("Soft ECC correction") },
            { 0xCD, new SmartInfo("Thermal asperity rate (TAR)") },
            { 0xCE, new SmartInfo("Flying height") },
            { 0xCF, new SmartInfo("Spin high current") },
            { 0xD0, new SmartInfo("Spin buzz") },
            { 0xD1, new SmartInfo("Offline seek performance") },
            { 0xDC, new SmartInfo("Disk shift") },
            { 0xDD, new SmartInfo("G-sense error rate") },
            { 0xDE, new SmartInfo("Loaded hours") },
            { 0xDF, new SmartInfo("Load/unload retry count") },
            { 0xE0, new SmartInfo("Load friction") },
            { 0xE1, new SmartInfo("Load/Unload cycle count") },
            { 0xE2, new SmartInfo("Load-in time") },
            { 0xE3, new SmartInfo("Torque amplification count") },
            { 0xE4, new SmartInfo("Power-off retract count") },
            { 0xE6, new SmartInfo("GMR head amplitude") },
            { 0xE7, new SmartInfo("Temperature") },
            { 0xF0, new SmartInfo("Head flying hours") },
            { 0xFA, new SmartInfo("Read error retry rate") },
        };
        /// <summary>
        /// Null until the failure-status query reports on this drive; after that, true when
        /// PredictFailure is false.
        /// </summary>
        public bool? IsOK { get; set; }
    } // end HDD data
    /// <summary>
    /// Readings for one attribute: Current, Worst and Data come from the data query, and Threshold
    /// from the threshold query.
    /// </summary>
    public class SmartInfo {
        /// <summary>
        /// False only when all four readings are zero, so an unreported attribute, or one reported
        /// as all zeros, reads as having no data. IsOK is not considered.
        /// </summary>
        public bool HasData { get { if (Current == 0 && Worst == 0 && Threshold == 0 && Data == 0) return false; else return true; } }
        public string Attribute { get; set; }
        public int Current { get; set; }
        public int Worst { get; set; }
        public int Threshold { get; set; }
        public int Data { get; set; }
        /// <summary>
        /// Defaults to false, so an attribute that was never read counts as not OK. The data query
        /// sets it from bit 0 of the flags.
        /// </summary>
        public bool IsOK { get; set; }

        public SmartInfo() { }
        public SmartInfo(string attributeName) {
            Attribute = attributeName;
        }
    } // end smart info
} // end namespace
