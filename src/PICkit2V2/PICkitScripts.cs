/*
 * Fixed slot numbers that PICkitFunctions.scriptNumber turns into script numbers: slots 0 and 1
 * take the family's program entry and exit scripts, and the others take the active part's scripts.
 */
namespace PICkit2V2
{
    // Script slots of the active part, for PICkitFunctions.RunScript.
    public static class PICkitScripts
    {
        public const int ScriptVppOn = 0;
        public const int ScriptVppOff = 1;
        public const int ScriptBulkErase = 2;
        public const int ScriptProgMemWrPrep = 3;
        public const int ScriptProgMem = 4;
        public const int ScriptProgMemRd = 5;
        public const int ScriptProgMemAddrSet = 6;
        public const int ScriptConfigRd = 7;
        public const int ScriptConfigWr = 8;
    }
}
