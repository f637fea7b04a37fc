using System;
using System.Globalization;

namespace KappsUtils
{
    public static class cConversions
    {
        /// <summary>
        /// Date and time as yyyyMMddHHmmss, with the milliseconds appended when asked for.
        /// </summary>
        public static string sysDateToStringStamp(DateTime dtData, bool bMilissegundos)
        {
            return dtData.ToString(bMilissegundos ? "yyyyMMddHHmmssfff" : "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Whole number in the text, or 0 when it is empty or not a number.
        /// </summary>
        public static int sysStringToInt(string sValor)
        {
            int iValor;
            return int.TryParse((sValor ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out iValor) ? iValor : 0;
        }
    }
}
