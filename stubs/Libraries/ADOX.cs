// Stand-in for the ADOX COM library (Jet catalogs); Jet is not on these machines.
using System;

namespace ADOX
{
    public enum DataTypeEnum
    {
        adEmpty = 0, adSmallInt = 2, adInteger = 3, adSingle = 4, adDouble = 5, adCurrency = 6, adDate = 7,
        adBoolean = 11, adDecimal = 14, adTinyInt = 16, adBigInt = 20, adGUID = 72, adBinary = 128, adChar = 129,
        adWChar = 130, adNumeric = 131, adDBDate = 133, adDBTime = 134, adDBTimeStamp = 135, adVarChar = 200,
        adLongVarChar = 201, adVarWChar = 202, adLongVarWChar = 203, adVarBinary = 204, adLongVarBinary = 205
    }

    public class CatalogClass
    {
        /// <summary>Creating a Jet database needs the Jet engine, which is missing here.</summary>
        public object Create(string ConnectString)
        {
            throw new NotSupportedException("No Jet OLE DB provider to create " + ConnectString);
        }
    }
}
