using System;
using System.Configuration;
using System.Xml;

namespace RallaZa.Properties
{
    /// <summary>The add-in's user settings; Save() writes them to the user's settings file.</summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)ApplicationSettingsBase.Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool DontAsk { get { return (bool)this["DontAsk"]; } set { this["DontAsk"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool ReallyDontAsk { get { return (bool)this["ReallyDontAsk"]; } set { this["ReallyDontAsk"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool UseDDE { get { return (bool)this["UseDDE"]; } set { this["UseDDE"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool PromptGroupMerge { get { return (bool)this["PromptGroupMerge"]; } set { this["PromptGroupMerge"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool FaxUseFine { get { return (bool)this["FaxUseFine"]; } set { this["FaxUseFine"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool FaxShowSend { get { return (bool)this["FaxShowSend"]; } set { this["FaxShowSend"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string GMUser { get { return Text("GMUser"); } set { this["GMUser"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string GMPassword { get { return Text("GMPassword"); } set { this["GMPassword"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string GMExePath { get { return Text("GMExePath"); } set { this["GMExePath"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string FaxMethod { get { return Text("FaxMethod"); } set { this["FaxMethod"] = value; } }

        [UserScopedSetting, DefaultSettingValue("&Fax")]
        public string FaxNumberMacro { get { return Text("FaxNumberMacro"); } set { this["FaxNumberMacro"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string FileLocation { get { return Text("FileLocation"); } set { this["FileLocation"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string ExcelInvalidData { get { return Text("ExcelInvalidData"); } set { this["ExcelInvalidData"] = value; } }

        [UserScopedSetting, DefaultSettingValue("0")]
        public int FileLocIndex { get { return (int)this["FileLocIndex"]; } set { this["FileLocIndex"] = value; } }

        [UserScopedSetting, SettingsSerializeAs(SettingsSerializeAs.Xml)]
        public XmlDocument StoredXML { get { return (XmlDocument)this["StoredXML"]; } set { this["StoredXML"] = value; } }

        [UserScopedSetting, DefaultSettingValue("2000-01-01T00:00:00")]
        public DateTime LastReadXML { get { return (DateTime)this["LastReadXML"]; } set { this["LastReadXML"] = value; } }

        /// <summary>Marks every value as set first: Mono writes untouched settings as empty.</summary>
        public override void Save()
        {
            foreach (SettingsProperty p in this.Properties)
            {
                this[p.Name] = this[p.Name];
            }
            base.Save();
        }

        private string Text(string sName)
        {
            return (this[sName] as string) ?? string.Empty;
        }
    }
}
