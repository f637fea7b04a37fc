namespace KappsUtils
{
    /// <summary>
    /// String helpers that never throw on short or null input.
    /// </summary>
    public static class cStrings
    {
        public static string sysLeft(string sTexto, int iTamanho)
        {
            if (sTexto == null) return "";
            return sTexto.Length <= iTamanho ? sTexto : sTexto.Substring(0, iTamanho);
        }

        public static string sysRight(string sTexto, int iTamanho)
        {
            if (sTexto == null) return "";
            return sTexto.Length <= iTamanho ? sTexto : sTexto.Substring(sTexto.Length - iTamanho);
        }
    }
}
