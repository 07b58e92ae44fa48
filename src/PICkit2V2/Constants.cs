namespace PICkit2V2
{
    public static class Constants
    {
        public enum PICkit2USB { notFound, success, firmwareInvalid, bootloader }

        public enum PICkit2PWR { noresponse, noerror, vdderror, vpperror, vddvpperrors }

        public enum FileRead { success, failed }

        // The device file, beside the program.
        public const string DeviceFileName = "devices.xml";

        // The firmware the program ships (PK2V020100.hex); an older one must be updated.
        public const byte FWVerMajorReq = 2;
        public const byte FWVerMinorReq = 1;
        public const byte FWVerDotReq = 0;

        // Commands of the 64-byte reports sent to the programmer. A report holds one or more
        // commands, each followed by its operands.
        public const byte FIRMWARE_VERSION = 0x76;      // answers 3 version bytes, or BL_MODE first
        public const byte ENTER_BOOTLOADER = 0x42;
        public const byte SETVDD = 0xA0;                // 1 byte: volts x 10
        public const byte READ_STATUS = 0xA2;           // answers 2 status bytes, low first
        public const byte EXECUTE_SCRIPT = 0xA6;        // repetitions, length, script bytes
        public const byte CLR_DOWNLOAD_BUFFER = 0xA7;
        public const byte DOWNLOAD_DATA = 0xA8;         // length, data bytes
        public const byte CLR_UPLOAD_BUFFER = 0xA9;
        public const byte UPLOAD_DATA = 0xAA;           // answers a length byte, then data
        public const byte UPLOAD_DATA_NOLEN = 0xAC;     // answers 64 data bytes

        // Bootloader commands: length, address (3 bytes, low first), then the data of a write.
        public const byte BL_READ_FLASH = 0x01;
        public const byte BL_WRITE_FLASH = 0x02;
        public const byte BL_RESET = 0xFF;
        public const byte BL_MODE = 0xB0;
        public const int BL_BLOCK_SIZE = 32;
        // The "firmware loaded" key: the bootloader starts the image after a reset only when
        // it finds the key here.
        public const int BL_KEY_ADDR = 0x7FFE;
        public static readonly byte[] BL_KEY = { 0x55, 0xAA };

        // READ_STATUS bits
        public const ushort STATUS_VDD_ERROR = 0x0010;
        public const ushort STATUS_VPP_ERROR = 0x0020;

        // Script bytes (the device file lists the whole script language)
        public const byte _VDD_ON = 0xFF;
        public const byte _VDD_OFF = 0xFE;
    }
}
