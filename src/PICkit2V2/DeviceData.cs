namespace PICkit2V2
{
    // The image buffers of one part. The EEPROM and user ID sizes of the constructor are those
    // of the part's memory map; this program keeps program memory and config only.
    public class DeviceData
    {
        public uint[] ProgramMemory;
        public uint[] ConfigWords;
        public uint OSCCAL;
        public uint BandGap;

        public DeviceData(uint progMemSize, int eeMemSize, int numConfigs, int numIDs,
            uint memBlankVal, int eeBytes, int idBytes, ushort[] configBlank)
        {
            ProgramMemory = new uint[progMemSize];
            for (int i = 0; i < ProgramMemory.Length; i++)
                ProgramMemory[i] = memBlankVal;
            ConfigWords = new uint[numConfigs];
            for (int i = 0; i < numConfigs; i++)
                ConfigWords[i] = configBlank[i];
        }
    }
}
