namespace SOLVIZA
{
    /// <summary>
    /// The texts of the items in clAdditions
    /// </summary>
    sealed class AddListNames
    {
        public const string Fields = "Fields ";
        public const string Details = "Details ";
        public const string F2 = "F2 Lookups ";
        public const string DocTemplates = "Document Templates ";
        public const string Reports = "GoldMine Reports ";
        public const string APs = "Automated Processes(tm) ";
        public const string Filters = "Filters ";
        public const string ImpExpProfs = "Import/Export Profiles ";
        public const string EmailTemplates = "E-Mail Templates ";
        public const string Infocenter = "InfoCenter(tm) ";
        public const string Scripts = "Scripts ";
        public const string Inis = "Lookup.ini / Predial.ini";
    }

    /// <summary>
    /// The texts of the items in clDeletions
    /// </summary>
    sealed class DeleteListNames
    {
        public const string F2 = "F2 Lookups";
        public const string Sched = "Scheduled Activities";
    }

    /// <summary>
    /// A database alias of GoldMine
    /// </summary>
    class AliasEntry
    {
        public string ServerType = string.Empty;
    }
}
