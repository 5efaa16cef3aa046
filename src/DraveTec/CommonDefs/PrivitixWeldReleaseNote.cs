/*
 * Release-note entry in which Document, ViewDocument and HasDocument are computed from ConfigFile
 * on each read; for example, ConfigFile cfg\a.ini gives Document "a.ini" and ViewDocument "View".
 */
#region Using Directives

using System.IO;

#endregion

namespace DraveTec.CommonDefs
{
    public struct PrivitixWeldReleaseNote
    {
        public string Product { get; set; }
        public string Software { get; set; }
        public string ConfigFile { get; set; }
        public string Document    => string.IsNullOrEmpty(ConfigFile) ? string.Empty : Path.GetFileName(ConfigFile);
        public string ViewDocument => string.IsNullOrEmpty(Document) ? string.Empty : "View";
        public bool HasDocument => !string.IsNullOrEmpty(ConfigFile);
    }
}
