namespace RallaZa {
    class GMField
    {
            public string sType;
            public string sDescription;
            public string sDB;
            public string sName;
            public string sSorter;
            public int nDec;
            /// <summary>
            /// The empty constructor leaves every string field null and nDec at zero until callers
            /// assign them.
            /// </summary>
            public GMField() { }
    }
}
