/*
 * Both public methods parse the hex file with ReadHexRecords and pass each record's address and
 * bytes to a PICkitFunctions bootloader call through eachRecord, which reports progress after each
 * record. Downloading first makes sure the programmer answers as its bootloader, while verifying
 * sends read requests without checking the mode. Neither one writes the firmware-loaded key or
 * resets; those are separate calls in PICkitFunctions.
 */
namespace PICkit2V2
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;

    // Sends a firmware image to the programmer's bootloader and reads it back.
    public static class Pk2BootLoader
    {
        public static bool ReadHexAndDownload(BackgroundWorker worker, string fileName)
        {
            List<KeyValuePair<int, byte[]>> records = ImportExportHex.ReadHexRecords(fileName);
            if (records == null)
                return false;
            // A programmer that runs old firmware is switched into its bootloader first.
            if (PICkitFunctions.DetectPICkit2Device() != Constants.PICkit2USB.bootloader)
            {
                // The programmer is asked to switch, then detected again to confirm that it
                // answers BL_MODE.
                PICkitFunctions.EnterBootloader();
                if (PICkitFunctions.DetectPICkit2Device() != Constants.PICkit2USB.bootloader)
                    return false;
            }
            return eachRecord(worker, records, "Downloading firmware...", PICkitFunctions.BL_WriteFlash);
        }

        public static bool ReadHexAndVerify(BackgroundWorker worker, string fileName)
        {
            List<KeyValuePair<int, byte[]>> records = ImportExportHex.ReadHexRecords(fileName);
            return records != null &&
                eachRecord(worker, records, "Verifying firmware...", PICkitFunctions.BL_VerifyFlash);
        }

        private static bool eachRecord(BackgroundWorker worker, List<KeyValuePair<int, byte[]>> records,
            string status, Func<int, byte[], bool> flash)
        {
            for (int i = 0; i < records.Count; i++)
            {
                // The loop stops at the first failing record; records sent before it stay written.
                if (!flash(records[i].Key, records[i].Value))
                    return false;
                // Example: after record 3 of 8 the progress is 37 percent, since the division
                // truncates. The worker must allow progress reports, or ReportProgress throws.
                worker.ReportProgress(100 * (i + 1) / records.Count, status);
            }
            return true;
        }
    }
}
