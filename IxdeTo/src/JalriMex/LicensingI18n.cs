/*
 * Routes user-facing messages through the translator given to Init; until one is set, Tr falls
 * back to string.Format with the same arguments.
 */
namespace JalriMex
{
    internal static class LicensingI18n
    {
        private static ITranslator m_translator;

        public static void Init(ITranslator t)
        {
            m_translator = t;
        }

        public static string Tr(string txt, params object[] args)
        {
            if (m_translator != null)
            {
                return m_translator.ITr(txt, args);
            }
            return string.Format(txt, args);
        }
    }
}
