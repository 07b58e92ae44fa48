/*
 * Describes the shape that XmlSerializer maps the device file onto: file information, then arrays
 * of families, parts and scripts. A part names its family by an index into Families, and
 * PICkitFunctions picks a part's scripts either from that family (program entry, exit and device
 * ID read) or from the part itself. A script is kept as text and is turned into bytes only when it
 * is run.
 */
namespace PICkit2V2
{
    using System.Xml.Serialization;

    // The device file, read from XML by PICkitFunctions.ReadDeviceFile. A ...Script field holds
    // a number into Scripts, counted from 1; 0 means no script.
    public class DeviceFile
    {
        public DeviceFileParams Info = new DeviceFileParams();
        /// <summary>
        /// Each array is read from an element holding one child element per item with the given
        /// name, such as Family elements inside Families.
        /// </summary>
        [XmlArrayItem("Family")]
        public DeviceFamilyParams[] Families;
        [XmlArrayItem("Part")]
        public DevicePartParams[] PartsList;
        [XmlArrayItem("Script")]
        public DeviceScripts[] Scripts;
    }

    public class DeviceFileParams
    {
        public int Compatibility;
    }

    public class DeviceFamilyParams
    {
        public string FamilyName;
        public int ProgMemHexBytes;
        public uint BlankValue;
        public int BytesPerLocation;
        public int ProgMemShift;
        public int AddressIncrement;
        public int EEMemAddressIncrement;
        public int UserIDBytes;
        /// <summary>
        /// DetectDevice compares the read ID ANDed with this mask to a part's DeviceID, and keeps
        /// the bits outside the mask as the revision.
        /// </summary>
        public ushort DeviceIDMask;
        public int ProgEntryScript;
        public int ProgExitScript;
        public int ReadDevIDScript;
    }

    public class DevicePartParams
    {
        public string PartName;
        /// <summary>
        /// An index into DeviceFile.Families, counted from 0.
        /// </summary>
        public int Family;
        public ushort DeviceID;
        /// <summary>
        /// A count of words: it sizes DeviceBuffers.ProgramMemory.
        /// </summary>
        public uint ProgramMem;
        public int EEMem;
        /// <summary>
        /// A byte address in the hex file's address space, where ImportHexFile starts storing
        /// config words.
        /// </summary>
        public uint ConfigAddr;
        public int ConfigWords;
        public ushort[] ConfigMasks;
        public ushort[] ConfigBlank;
        public int UserIDWords;
        public uint BandGapMask;
        public bool OSSCALSave;
        public bool WriteCfgOnErase;
        public int ProgMemWrWords;
        public int ProgMemRdWords;
        public int ProgMemAddrBytes;
        public int ChipEraseScript;
        public int ProgMemAddrSetScript;
        public int ProgMemWrPrepScript;
        public int ProgMemWrScript;
        public int ProgMemRdScript;
        public int ConfigRdScript;
        public int ConfigWrScript;
    }

    public class DeviceScripts
    {
        public string ScriptName;
        /// <summary>
        /// Parsed by PICkitFunctions.scriptBytes; each token is read as base 16.
        /// </summary>
        public string ScriptBytes;      // hex bytes, separated by spaces
    }
}
