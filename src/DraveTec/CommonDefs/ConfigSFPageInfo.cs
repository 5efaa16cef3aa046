/*
 * Value type grouping an ini file name and index with caption, hardware, software-version and
 * parameter-file strings; assignment copies it.
 */
namespace DraveTec.CommonDefs
{
    public struct ConfigSFPageInfo
    {
        public string IniFileName { get; set; }
        public int IniIndex { get; set; }
        public string Caption { get; set; }
        public string HwBase { get; set; }
        public string HwDash { get; set; }
        public string SwVer { get; set; }
        public string ParamFile { get; set; }
    }
}
