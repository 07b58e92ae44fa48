// STAND-IN for a device that cannot be had here: the USB programmer with a PIC18 chip on its
// pins. PICkitFunctions talks to it only as to the real one, through the USB HID reports:
// 65 bytes out, 65 bytes in, report ID at [0], commands as in Constants. It runs script bytes
// as the programmer would (the language is listed in devices.xml); pins, power and delays
// change nothing here.
//
// Settings, read each time the programmer is searched for (Find):
//   PK2_STANDIN_FIRMWARE  the firmware version it runs (default 2.1.0), "bootloader", or
//                         "none" (nothing on USB)
//   PK2_STANDIN_POWER     "vdd", "vpp" or "both": contention on those pins
//   PK2_STANDIN_CHIP      the chip's device ID word in hex (default 2083, a PIC18F45K20), or
//                         "none"
// A setting that changes is a fresh plug-in: the programmer, or the chip (erased), starts anew
// from it. An unchanged one keeps the state, so a programmer whose firmware was updated goes
// on running it.
namespace PICkit2V2
{
    using System;
    using System.Collections.Generic;

    public static class UsbHid
    {
        // Where a firmware image holds its version, three bytes.
        const int VersionAddress = 0x2000;

        static string firmwareSetting, chipSetting;
        static bool present, bootloader;
        static ushort status;
        static byte[] version;
        static byte[] flash = new byte[0x8000];
        static byte[] reply = new byte[64];
        static List<byte> download = new List<byte>(), upload = new List<byte>();
        static int downloadIndex;

        // The chip: its device ID (-1: none) and its memory by byte address; erased bytes are
        // absent and read 0xFF. Program flash, the ID area with the debug vector at 0x200028,
        // config at 0x300000, the device ID at 0x3FFFFE.
        static int chipID;
        static Dictionary<int, byte> chip = new Dictionary<int, byte>();
        const int BulkEraseRegister = 0x3C0004;

        // ICSP state while a script runs: the 4-bit command waiting for its operand bytes.
        static int tblptr, icspCommand = -1;
        static byte w, tablat;
        static List<byte> operand = new List<byte>();

        public static bool Find()
        {
            string firmware = setting("PK2_STANDIN_FIRMWARE", "2.1.0");
            if (firmware != firmwareSetting)
            {
                firmwareSetting = firmware;
                present = firmware != "none";
                bootloader = firmware == "bootloader";
                if (present && !bootloader)
                    version = Array.ConvertAll(firmware.Split('.'), byte.Parse);
                for (int i = 0; i < flash.Length; i++)
                    flash[i] = 0xFF;
            }
            string chipValue = setting("PK2_STANDIN_CHIP", "2083");
            if (chipValue != chipSetting)
            {
                chipSetting = chipValue;
                chipID = chipValue == "none" ? -1 : Convert.ToInt32(chipValue, 16);
                chip.Clear();
            }
            string power = setting("PK2_STANDIN_POWER", "");
            status = (ushort)((power == "vdd" || power == "both" ? Constants.STATUS_VDD_ERROR : 0) |
                (power == "vpp" || power == "both" ? Constants.STATUS_VPP_ERROR : 0));
            return present;
        }

        public static bool Write(byte[] report)
        {
            if (!present)
                return false;
            int i = 1;
            while (i < report.Length)
            {
                byte command = report[i++];
                switch (command)
                {
                    case Constants.FIRMWARE_VERSION:
                        answer(bootloader ? new byte[] { Constants.BL_MODE, 0, 0 } : version);
                        break;
                    case Constants.ENTER_BOOTLOADER:
                        bootloader = true;
                        break;
                    case Constants.SETVDD:
                        i++;
                        break;
                    case Constants.READ_STATUS:
                        answer(new byte[] { (byte)status, (byte)(status >> 8) });
                        break;
                    case Constants.EXECUTE_SCRIPT:
                        byte[] script = new byte[report[i + 1]];
                        Array.Copy(report, i + 2, script, 0, script.Length);
                        for (int n = 0; n < report[i]; n++)
                            run(script);
                        i += 2 + script.Length;
                        break;
                    case Constants.CLR_DOWNLOAD_BUFFER:
                        download.Clear();
                        downloadIndex = 0;
                        break;
                    case Constants.DOWNLOAD_DATA:
                        for (int n = 0; n < report[i]; n++)
                            download.Add(report[i + 1 + n]);
                        i += 1 + report[i];
                        break;
                    case Constants.CLR_UPLOAD_BUFFER:
                        upload.Clear();
                        break;
                    case Constants.UPLOAD_DATA:
                        int count = Math.Min(63, upload.Count);
                        upload.Insert(0, (byte)count);
                        answer(takeUpload(count + 1));
                        break;
                    case Constants.UPLOAD_DATA_NOLEN:
                        answer(takeUpload(Math.Min(64, upload.Count)));
                        break;
                    case Constants.BL_READ_FLASH when bootloader:
                    case Constants.BL_WRITE_FLASH when bootloader:
                        int length = report[i];
                        int address = report[i + 1] | report[i + 2] << 8 | report[i + 3] << 16;
                        i += 4;
                        if (command == Constants.BL_READ_FLASH)
                        {
                            byte[] data = new byte[length];
                            Array.Copy(flash, address, data, 0, length);
                            answer(data);
                        }
                        else
                        {
                            Array.Copy(report, i, flash, address, length);
                            i += length;
                        }
                        break;
                    case Constants.BL_RESET when bootloader:
                        // With the key written it runs the image it holds.
                        if (flash[Constants.BL_KEY_ADDR] == Constants.BL_KEY[0] &&
                            flash[Constants.BL_KEY_ADDR + 1] == Constants.BL_KEY[1])
                        {
                            bootloader = false;
                            version = new byte[3];
                            Array.Copy(flash, VersionAddress, version, 0, 3);
                        }
                        break;
                    default:            // the end of the commands
                        return true;
                }
            }
            return true;
        }

        public static bool Read(byte[] report)
        {
            report[0] = 0;
            reply.CopyTo(report, 1);
            return present;
        }

        static string setting(string name, string otherwise)
        {
            return Environment.GetEnvironmentVariable(name) ?? otherwise;
        }

        static void answer(byte[] data)
        {
            Array.Clear(reply, 0, reply.Length);
            data.CopyTo(reply, 0);
        }

        static byte[] takeUpload(int count)
        {
            byte[] data = upload.GetRange(0, count).ToArray();
            upload.RemoveRange(0, count);
            return data;
        }

        static void run(byte[] script)
        {
            int loops = -1;
            for (int i = 0; i < script.Length; i++)
            {
                switch (script[i])
                {
                    case 0xDA:          // core instruction: command 0000 and two operand bytes
                        icspCommand = 0;
                        operand.Clear();
                        feed(script[++i]);
                        feed(script[++i]);
                        break;
                    case 0xEE:          // bits out; four of them are a command
                        if (script[i + 1] == 4)
                        {
                            icspCommand = script[i + 2] & 0x0F;
                            operand.Clear();
                        }
                        i += 2;
                        break;
                    case 0xF0:          // byte in
                        upload.Add(tablat);
                        break;
                    case 0xF1:          // byte out from the download buffer
                        feed(downloadIndex < download.Count ? download[downloadIndex++] : (byte)0);
                        break;
                    case 0xF2:          // byte out
                        feed(script[++i]);
                        break;
                    case 0xE9:          // loop: back script[i + 1] bytes, script[i + 2] more times
                        if (loops < 0)
                            loops = script[i + 2];
                        if (loops-- > 0)
                            i -= script[i + 1] + 1;
                        else
                        {
                            loops = -1;
                            i += 2;
                        }
                        break;
                    case 0xF3:          // pins
                    case 0xE7:          // delay
                        i++;
                        break;
                }
            }
        }

        // One operand byte of the waiting command; a command runs once it has them all.
        static void feed(byte value)
        {
            if (icspCommand < 0)
                return;
            operand.Add(value);
            if (icspCommand == 0 && operand.Count == 2)
                core(operand[0] | operand[1] << 8);
            else if ((icspCommand == 0x08 || icspCommand == 0x09) && operand.Count == 1)
            {
                // table read; 9 increments after it
                tablat = read(tblptr);
                if (icspCommand == 0x09)
                    tblptr++;
            }
            else if (icspCommand >= 0x0C && operand.Count == 2)
            {
                // table write of two bytes; D and E increment by 2 after it
                write(tblptr, operand[0]);
                write(tblptr + 1, operand[1]);
                if (icspCommand == 0x0D || icspCommand == 0x0E)
                    tblptr += 2;
            }
            else
                return;
            icspCommand = -1;
        }

        static void core(int instruction)
        {
            int file = instruction & 0xFF;
            if ((instruction & 0xFF00) == 0x0E00)           // MOVLW
                w = (byte)file;
            else if ((instruction & 0xFF00) == 0x6E00 && file >= 0xF6 && file <= 0xF8)
            {
                // MOVWF TBLPTRL, TBLPTRH or TBLPTRU
                int shift = 8 * (file - 0xF6);
                tblptr = (tblptr & ~(0xFF << shift)) | w << shift;
            }
        }

        static byte read(int address)
        {
            byte value;
            if (chipID < 0)
                return 0;
            if (address == 0x3FFFFE || address == 0x3FFFFF)
                return (byte)(chipID >> 8 * (address - 0x3FFFFE));
            return chip.TryGetValue(address, out value) ? value : (byte)0xFF;
        }

        static void write(int address, byte value)
        {
            if (chipID < 0)
                return;
            if (address == BulkEraseRegister)
                chip.Clear();
            else
                chip[address] = value;
        }
    }
}
