namespace PICkit2V2
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    public static class ImportExportHex
    {
        // Reads an Intel HEX file into the buffers of the active part: program memory and the
        // config words. Bytes go into a word low byte first.
        public static Constants.FileRead ImportHexFile(string filePath)
        {
            List<KeyValuePair<int, byte[]>> records = ReadHexRecords(filePath);
            if (records == null)
                return Constants.FileRead.failed;

            DevicePartParams part = PICkitFunctions.DevFile.PartsList[PICkitFunctions.ActivePart];
            int hexBytes = PICkitFunctions.DevFile.Families[PICkitFunctions.GetActiveFamily()].ProgMemHexBytes;
            foreach (KeyValuePair<int, byte[]> record in records)
            {
                for (int i = 0; i < record.Value.Length; i++)
                {
                    long address = record.Key + i;
                    int shift = (int)(address % hexBytes) * 8;
                    if (address < part.ProgramMem * hexBytes)
                        storeByte(PICkitFunctions.DeviceBuffers.ProgramMemory, address / hexBytes, shift, record.Value[i]);
                    if (address >= part.ConfigAddr && address < part.ConfigAddr + part.ConfigWords * hexBytes)
                        storeByte(PICkitFunctions.DeviceBuffers.ConfigWords, (address - part.ConfigAddr) / hexBytes, shift, record.Value[i]);
                }
            }
            return Constants.FileRead.success;
        }

        // The data records of an Intel HEX file as (address, bytes), with extended segment and
        // linear addresses applied, up to the end-of-file record. Null when the file does not
        // read, or a line is not a record or fails its checksum.
        public static List<KeyValuePair<int, byte[]>> ReadHexRecords(string fileName)
        {
            List<KeyValuePair<int, byte[]>> records = new List<KeyValuePair<int, byte[]>>();
            int baseAddress = 0;
            try
            {
                foreach (string fileLine in File.ReadAllLines(fileName))
                {
                    string line = fileLine.Trim();
                    if (line.Length == 0)
                        continue;
                    if (line[0] != ':' || line.Length < 11 || line.Length % 2 == 0)
                        return null;
                    byte[] bytes = new byte[line.Length / 2];
                    byte sum = 0;
                    for (int i = 0; i < bytes.Length; i++)
                    {
                        bytes[i] = Convert.ToByte(line.Substring(1 + 2 * i, 2), 16);
                        sum += bytes[i];
                    }
                    if (sum != 0 || bytes[0] != bytes.Length - 5)
                        return null;
                    byte[] data = new byte[bytes[0]];
                    Array.Copy(bytes, 4, data, 0, data.Length);
                    switch (bytes[3])
                    {
                        case 0:     // data
                            records.Add(new KeyValuePair<int, byte[]>(baseAddress + (bytes[1] << 8 | bytes[2]), data));
                            break;
                        case 1:     // end of file
                            return records;
                        case 2:     // extended segment address
                            baseAddress = (data[0] << 8 | data[1]) << 4;
                            break;
                        case 4:     // extended linear address
                            baseAddress = (data[0] << 8 | data[1]) << 16;
                            break;
                    }
                }
            }
            catch (Exception)       // unreadable file, or a digit that is not hex
            {
                return null;
            }
            return records;
        }

        private static void storeByte(uint[] words, long index, int shift, byte value)
        {
            words[index] = (words[index] & ~(0xFFu << shift)) | ((uint)value << shift);
        }
    }
}
