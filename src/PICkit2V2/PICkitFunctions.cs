/*
 * Keeps the program's shared state in static fields: the device file loaded by ReadDeviceFile, the
 * part chosen by DetectDevice, and the buffers that ResetBuffers sizes for that part. Every
 * command goes out through writeUSB, and every reply lands in the one array Usb_read_array, which
 * the next read overwrites. Script slots are turned into device file script numbers by
 * scriptNumber and then into bytes by scriptBytes. Because of this shared state, the device file
 * has to be read before detection, and a part has to be active before its buffers or scripts are
 * used. The bootloader calls only work after EnterBootloader has switched the programmer.
 */
namespace PICkit2V2
{
    using System;
    using System.IO;
    using System.Xml.Serialization;

    // The link to the USB programmer. Everything goes out as 64-byte reports of commands
    // (Constants) and comes back as 64-byte reports; the chip is driven by the scripts of the
    // device file, which run on the programmer.
    public static class PICkitFunctions
    {
        /// <summary>
        /// Its arrays stay null until ReadDeviceFile succeeds, so DetectDevice and every lookup by
        /// ActivePart need a loaded file.
        /// </summary>
        public static DeviceFile DevFile = new DeviceFile();
        /// <summary>
        /// Null until ResetBuffers first runs.
        /// </summary>
        public static DeviceData DeviceBuffers;
        /// <summary>
        /// An index into DevFile.PartsList.
        /// </summary>
        public static int ActivePart = 0;
        /// <summary>
        /// The device ID bits outside the family mask, written in hex with at least two digits.
        /// </summary>
        public static string ActiveRev = "";
        /// <summary>
        /// Left unchanged when the programmer is not found or answers from its bootloader.
        /// </summary>
        public static string FirmwareVersion = "";
        // The last report in: the report ID at [0], then 64 bytes.
        public static byte[] Usb_read_array = new byte[65];

        /// <summary>
        /// Starts at 0 and is resent after every successful detection, so a programmer found later
        /// still gets the last voltage.
        /// </summary>
        private static float vddSetting;

        public static bool ReadDeviceFile()
        {
            try
            {
                // BaseDirectory finds the file beside the program whatever the working directory
                // is.
                using (FileStream stream = File.OpenRead(
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Constants.DeviceFileName)))
                {
                    // DevFile is replaced only when the whole file deserializes, so after a
                    // failure it keeps its previous value.
                    DevFile = (DeviceFile)new XmlSerializer(typeof(DeviceFile)).Deserialize(stream);
                }
                return true;
            }
            catch (Exception)       // missing, or not a device file
            {
                return false;
            }
        }

        public static Constants.PICkit2USB DetectPICkit2Device()
        {
            // The version request is sent only when a programmer is found, and the reply is read
            // only after the write succeeds.
            if (!UsbHid.Find() || !writeUSB(new byte[] { Constants.FIRMWARE_VERSION }) || !readUSB())
                return Constants.PICkit2USB.notFound;
            // The bootloader puts BL_MODE where the major version would be.
            if (Usb_read_array[1] == Constants.BL_MODE)
                return Constants.PICkit2USB.bootloader;
            FirmwareVersion = string.Format("{0}.{1}.{2}", Usb_read_array[1], Usb_read_array[2], Usb_read_array[3]);
            // Packing the three bytes into one number compares them as major, then minor, then
            // dot: 2.0.9 gives 0x020009, which is below 0x020100, so it is firmwareInvalid; 2.1.0
            // is equal, so it passes.
            if ((Usb_read_array[1] << 16 | Usb_read_array[2] << 8 | Usb_read_array[3]) <
                (Constants.FWVerMajorReq << 16 | Constants.FWVerMinorReq << 8 | Constants.FWVerDotReq))
                return Constants.PICkit2USB.firmwareInvalid;
            SetVDDVoltage(vddSetting);
            return Constants.PICkit2USB.success;
        }

        // Kept, and sent to the programmer when there is one.
        public static void SetVDDVoltage(float voltage)
        {
            vddSetting = voltage;
            // The cast truncates, so 5.0 V is sent as 50; the write's result is ignored, so the
            // value is kept even when there is no programmer.
            writeUSB(new byte[] { Constants.SETVDD, (byte)(voltage * 10) });
        }

        public static void VddOn()
        {
            ExecuteScript(new byte[] { Constants._VDD_ON });
        }

        public static void VddOff()
        {
            ExecuteScript(new byte[] { Constants._VDD_OFF });
        }

        public static Constants.PICkit2PWR PowerStatus()
        {
            // A failed write or read gives noresponse.
            if (!writeUSB(new byte[] { Constants.READ_STATUS }) || !readUSB())
                return Constants.PICkit2PWR.noresponse;
            int status = Usb_read_array[1] | Usb_read_array[2] << 8;
            bool vddError = (status & Constants.STATUS_VDD_ERROR) != 0;
            bool vppError = (status & Constants.STATUS_VPP_ERROR) != 0;
            // Both errors are tested first, so that the combined value wins over either single
            // one.
            if (vddError && vppError)
                return Constants.PICkit2PWR.vddvpperrors;
            if (vddError)
                return Constants.PICkit2PWR.vdderror;
            if (vppError)
                return Constants.PICkit2PWR.vpperror;
            return Constants.PICkit2PWR.noerror;
        }

        // Reads the chip's device ID with each family's script (only familyIndex's, when it
        // names a family) and makes the part whose ID it matches under the family mask active.
        public static bool DetectDevice(int familyIndex, bool resetOnNotFound, bool keepVddOn)
        {
            bool found = false;
            VddOn();
            // The !found test ends the search at the first matching part.
            for (int family = 0; family < DevFile.Families.Length && !found; family++)
            {
                // An index at or above the family count searches every family; a negative one
                // skips them all, so nothing is found.
                if (familyIndex < DevFile.Families.Length && family != familyIndex)
                    continue;
                DeviceFamilyParams familyParams = DevFile.Families[family];
                // The exit script does not upload, so after it Usb_read_array still holds the
                // bytes read by the ID script; none of the three results is checked.
                sendScript(scriptBytes(familyParams.ProgEntryScript), 1, false);
                sendScript(scriptBytes(familyParams.ReadDevIDScript), 1, true);
                sendScript(scriptBytes(familyParams.ProgExitScript), 1, false);
                // The ID is taken from the first two uploaded bytes, low byte first.
                int deviceID = Usb_read_array[1] | Usb_read_array[2] << 8;
                for (int part = 0; part < DevFile.PartsList.Length && !found; part++)
                {
                    // Example: with the mask 0xFFE0, a read of 0x2083 matches a part whose
                    // DeviceID is 0x2080, and ActiveRev becomes "03".
                    found = DevFile.PartsList[part].Family == family &&
                        DevFile.PartsList[part].DeviceID == (deviceID & familyParams.DeviceIDMask);
                    if (found)
                    {
                        ActivePart = part;
                        ActiveRev = (deviceID & ~familyParams.DeviceIDMask).ToString("X2");
                    }
                }
            }
            // When nothing is found and no reset is asked for, the previous active part stays.
            if (!found && resetOnNotFound)
                ActivePart = 0;
            // With keepVddOn the target stays powered for the calls that follow.
            if (!keepVddOn)
                VddOff();
            return found;
        }

        public static int GetActiveFamily()
        {
            return DevFile.PartsList[ActivePart].Family;
        }

        public static void ResetBuffers()
        {
            DevicePartParams part = DevFile.PartsList[ActivePart];
            DeviceFamilyParams family = DevFile.Families[part.Family];
            // Call this after ActivePart changes, so that the buffer sizes and blank values match
            // the new part.
            DeviceBuffers = new DeviceData(part.ProgramMem, part.EEMem, part.ConfigWords, part.UserIDWords,
                family.BlankValue, family.EEMemAddressIncrement, family.UserIDBytes, part.ConfigBlank);
        }

        // The index of the last word below searchLength that is not blank; 0 when all are.
        public static int FindLastUsedInBuffer(uint[] bufferToSearch, uint blankValue, int searchLength)
        {
            // The loop stops above index 0, so 0 is returned both when only word 0 is used and
            // when every word is blank. Example: if only index 5 differs from blankValue, the
            // result is 5.
            for (int i = searchLength - 1; i > 0; i--)
                if (bufferToSearch[i] != blankValue)
                    return i;
            return 0;
        }

        public static bool RunScript(int script, int repetitions)
        {
            // A slot without a script maps to 0, so scriptBytes gives null and sendScript returns
            // false without sending anything.
            return sendScript(scriptBytes(scriptNumber(script)), repetitions, false);
        }

        // Runs the script and reads the first 64 bytes it uploaded into Usb_read_array.
        public static bool RunScriptUploadNoLen2(int script, int repetitions)
        {
            return sendScript(scriptBytes(scriptNumber(script)), repetitions, true);
        }

        public static bool ExecuteScript(byte[] script)
        {
            return sendScript(script, 1, false);
        }

        public static bool ExecuteScriptUploadNoLen(byte[] script)
        {
            return sendScript(script, 1, true);
        }

        // The next 64 uploaded bytes, from Usb_read_array[1].
        public static bool GetUpload()
        {
            // Each call removes the next chunk of the programmer's upload buffer, so repeated
            // calls walk through the data.
            return writeUSB(new byte[] { Constants.UPLOAD_DATA_NOLEN }) && readUSB();
        }

        // Uploaded bytes after a length byte: the length at Usb_read_array[1], data from [2].
        public static bool UploadData()
        {
            return writeUSB(new byte[] { Constants.UPLOAD_DATA }) && readUSB();
        }

        // Each returns the index after the last byte it sent.
        public static int DataClrAndDownload(byte[] dataArray, int startIndex)
        {
            // The clearing variant spends one header byte on CLR_DOWNLOAD_BUFFER, so it carries at
            // most 61 data bytes, and the plain one carries 62.
            return download(dataArray, startIndex, true);
        }

        public static int DataDownload(byte[] dataArray, int startIndex)
        {
            return download(dataArray, startIndex, false);
        }

        // A byte address, low byte first, for the address-setting scripts.
        public static void DownloadAddress3(int address)
        {
            // Example: 0x012345 goes out as 45 23 01.
            DataClrAndDownload(new byte[] { (byte)address, (byte)(address >> 8), (byte)(address >> 16) }, 0);
        }

        // Writes the config words of the buffers as the image holds them, protection bits
        // included.
        public static void WriteConfigOutsideProgMem(bool codeProtect, bool dataProtect)
        {
            uint[] config = DeviceBuffers.ConfigWords;
            // Two bytes per word, low byte first; any bits above 16 in a word are dropped.
            byte[] configBytes = new byte[config.Length * 2];
            for (int i = 0; i < config.Length; i++)
            {
                configBytes[2 * i] = (byte)config[i];
                configBytes[2 * i + 1] = (byte)(config[i] >> 8);
            }
            // The order matters: program entry, then the whole image in the download buffer, then
            // the write script that takes it, then program exit.
            RunScript(PICkitScripts.ScriptVppOn, 1);
            int sent = DataClrAndDownload(configBytes, 0);
            // Each call resumes at the index the previous one returned, so an image longer than 61
            // bytes goes out in several reports.
            while (sent < configBytes.Length)
                sent = DataDownload(configBytes, sent);
            RunScript(PICkitScripts.ScriptConfigWr, 1);
            RunScript(PICkitScripts.ScriptVppOff, 1);
        }

        // The calibration word is kept in the last program memory location.
        public static bool ReadOSSCAL()
        {
            // The byte address of the last word is (ProgramMem - 1) * AddressIncrement; for
            // example, 0x8000 words with an increment of 2 give 0xFFFE.
            DownloadAddress3((int)(DevFile.PartsList[ActivePart].ProgramMem - 1) *
                DevFile.Families[GetActiveFamily()].AddressIncrement);
            // The && chain stops at the first failure, but the exit script below always runs.
            bool read = RunScript(PICkitScripts.ScriptVppOn, 1) &&
                RunScript(PICkitScripts.ScriptProgMemAddrSet, 1) &&
                RunScriptUploadNoLen2(PICkitScripts.ScriptProgMemRd, 1);
            RunScript(PICkitScripts.ScriptVppOff, 1);
            // OSCCAL is set from Usb_read_array whether or not the read succeeded; the return
            // value tells which.
            DeviceBuffers.OSCCAL = (uint)(Usb_read_array[1] | Usb_read_array[2] << 8);
            return read;
        }

        // The band gap bits are kept in the first config word.
        public static void ReadBandGap()
        {
            RunScript(PICkitScripts.ScriptVppOn, 1);
            RunScript(PICkitScripts.ScriptConfigRd, 1);
            // The UploadData reply has its length byte at [1], so the config word is read from [2]
            // and [3].
            UploadData();
            RunScript(PICkitScripts.ScriptVppOff, 1);
            DeviceBuffers.BandGap = (uint)(Usb_read_array[2] | Usb_read_array[3] << 8) &
                DevFile.PartsList[ActivePart].BandGapMask;
        }

        public static bool EnterBootloader()
        {
            // This only sends the request; the caller detects the programmer again to confirm that
            // it switched.
            return writeUSB(new byte[] { Constants.ENTER_BOOTLOADER });
        }

        public static bool BL_WriteFlash(int address, byte[] data)
        {
            return flashBlocks(Constants.BL_WRITE_FLASH, address, data);
        }

        // True when the programmer's flash holds data at address.
        public static bool BL_VerifyFlash(int address, byte[] data)
        {
            return flashBlocks(Constants.BL_READ_FLASH, address, data);
        }

        public static bool BL_WriteFWLoadedKey()
        {
            // The key bytes are read back after they are written, so true means they are in flash.
            return BL_WriteFlash(Constants.BL_KEY_ADDR, Constants.BL_KEY) &&
                BL_VerifyFlash(Constants.BL_KEY_ADDR, Constants.BL_KEY);
        }

        public static bool BL_Reset()
        {
            return writeUSB(new byte[] { Constants.BL_RESET });
        }

        private static bool flashBlocks(byte command, int address, byte[] data)
        {
            // The data goes out in 32-byte blocks: 70 bytes become blocks of 32, 32 and 6 at
            // address, address + 32 and address + 64.
            for (int i = 0; i < data.Length; i += Constants.BL_BLOCK_SIZE)
            {
                int length = Math.Min(Constants.BL_BLOCK_SIZE, data.Length - i);
                byte[] commands = new byte[5 + length];
                commands[0] = command;
                commands[1] = (byte)length;
                // Three address bytes, low first, so only the low 24 bits of the address are sent.
                commands[2] = (byte)(address + i);
                commands[3] = (byte)((address + i) >> 8);
                commands[4] = (byte)((address + i) >> 16);
                // Writes expect no reply; reads compare the reply, from Usb_read_array[1], with
                // the expected bytes.
                if (command == Constants.BL_WRITE_FLASH)
                {
                    Array.Copy(data, i, commands, 5, length);
                    if (!writeUSB(commands))
                        return false;
                }
                else
                {
                    if (!writeUSB(commands) || !readUSB())
                        return false;
                    for (int j = 0; j < length; j++)
                        if (Usb_read_array[1 + j] != data[i + j])
                            return false;
                }
            }
            return true;
        }

        private static int scriptNumber(int slot)
        {
            DevicePartParams part = DevFile.PartsList[ActivePart];
            switch (slot)
            {
                // The program entry and exit slots come from the family, and every other slot
                // comes from the part.
                case PICkitScripts.ScriptVppOn: return DevFile.Families[part.Family].ProgEntryScript;
                case PICkitScripts.ScriptVppOff: return DevFile.Families[part.Family].ProgExitScript;
                case PICkitScripts.ScriptBulkErase: return part.ChipEraseScript;
                case PICkitScripts.ScriptProgMemWrPrep: return part.ProgMemWrPrepScript;
                case PICkitScripts.ScriptProgMem: return part.ProgMemWrScript;
                case PICkitScripts.ScriptProgMemRd: return part.ProgMemRdScript;
                case PICkitScripts.ScriptProgMemAddrSet: return part.ProgMemAddrSetScript;
                case PICkitScripts.ScriptConfigRd: return part.ConfigRdScript;
                case PICkitScripts.ScriptConfigWr: return part.ConfigWrScript;
                // An unknown slot gives 0, which means no script.
                default: return 0;
            }
        }

        private static byte[] scriptBytes(int number)
        {
            if (number == 0)
                return null;
            // A null separator splits on white space, and empty entries are dropped, so extra
            // spaces do no harm. A token that is not hex throws here, since nothing catches it.
            return Array.ConvertAll(DevFile.Scripts[number - 1].ScriptBytes.Split(
                (char[])null, StringSplitOptions.RemoveEmptyEntries), b => Convert.ToByte(b, 16));
        }

        // Runs a script on the programmer; with upload, clears the upload buffer first and
        // reads back the first 64 bytes the script uploaded.
        private static bool sendScript(byte[] script, int repetitions, bool upload)
        {
            if (script == null)
                return false;
            // The five spare bytes hold CLR_UPLOAD_BUFFER, EXECUTE_SCRIPT, the repetition count,
            // the length and UPLOAD_DATA_NOLEN; without an upload the unused ones stay 0. writeUSB
            // takes at most 64 bytes, so a script can be at most 59 bytes long.
            byte[] commands = new byte[script.Length + 5];
            int i = 0;
            if (upload)
                commands[i++] = Constants.CLR_UPLOAD_BUFFER;
            commands[i++] = Constants.EXECUTE_SCRIPT;
            // The count is cast to a byte, so 256 repetitions would be sent as 0.
            commands[i++] = (byte)repetitions;
            commands[i++] = (byte)script.Length;
            script.CopyTo(commands, i);
            if (upload)
                commands[i + script.Length] = Constants.UPLOAD_DATA_NOLEN;
            // A reply is read only when the script uploads.
            return writeUSB(commands) && (!upload || readUSB());
        }

        private static int download(byte[] data, int startIndex, bool clear)
        {
            int header = clear ? 3 : 2;
            // Example: 100 bytes with clear send 61, and a DataDownload from index 61 sends the
            // other 39.
            int length = Math.Min(data.Length - startIndex, 64 - header);
            byte[] commands = new byte[header + length];
            int i = 0;
            if (clear)
                commands[i++] = Constants.CLR_DOWNLOAD_BUFFER;
            commands[i++] = Constants.DOWNLOAD_DATA;
            commands[i++] = (byte)length;
            Array.Copy(data, startIndex, commands, i, length);
            // The write's result is ignored, so the returned index advances even when nothing was
            // sent.
            writeUSB(commands);
            return startIndex + length;
        }

        private static bool writeUSB(byte[] commands)
        {
            // The report starts zero-filled, so the bytes after the commands are 0.
            byte[] report = new byte[65];       // [0] is the report ID
            commands.CopyTo(report, 1);
            return UsbHid.Write(report);
        }

        private static bool readUSB()
        {
            // The reply goes straight into the shared array, replacing the previous one.
            return UsbHid.Read(Usb_read_array);
        }
    }
}
