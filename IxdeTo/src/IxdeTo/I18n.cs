/*
 * Loads a translation table for a Windows locale id and looks strings up in it. ReadTranslation
 * fills the shared static dictionary that Tr, ITr and the Tr string extension all read. Until a
 * table is loaded, and after a load fails, every string passes through untranslated.
 */
using System;
using System.IO;
using System.Collections.Generic;
using JalriMex;
using System.Windows.Forms;
using IxdeTo;

namespace IxdeTo
{
    public class I18n: ITranslator
    {
        private static Dictionary<string, string> s_dictionary = null;

        private static readonly int UsCulture = 1033;
        private static readonly int TaiwainCulture = 1028;
        private static readonly int ChinaCulture = 2052;
        
        public static ITranslator Instance {
            get {
                if (s_instance == null) {
                    s_instance = new I18n();
                }
                return s_instance;
            }
        }

        static private ITranslator s_instance = null;
        
        static private int s_currentLocaleId;

        public static void ReadTranslation(int languageId)
        {
            s_currentLocaleId = languageId;
            // The US locale keeps whatever dictionary is already loaded, and Taiwan shares the
            // China file.
            if (s_currentLocaleId == UsCulture) return;
            if (s_currentLocaleId == TaiwainCulture) s_currentLocaleId = ChinaCulture;
            string translationPath = Utility.AppPath + "/i18n/dict_" + s_currentLocaleId.ToString() + ".tsl";
            if (!File.Exists(translationPath))
            {
                s_dictionary = null;
                Logger.Error("Cannot load translation file for current language");
                return;
            }

            using (StreamReader reader = File.OpenText(translationPath))
            {
                s_dictionary = new Dictionary<string, string>();
                string str;
                while ((str = reader.ReadLine()) != null)
                {
                    if (string.IsNullOrEmpty(str) || string.IsNullOrWhiteSpace(str)) continue;
                    // Only lines with exactly two non-empty parts around "=>" and a non-blank
                    // value are kept; for a repeated key, the first line wins. Example:
                    // "Cancel=>Annuler" maps Cancel to Annuler.
                    var kvp = str.Split(new[] {"=>"}, StringSplitOptions.RemoveEmptyEntries);
                    if (kvp.Length == 2)
                    {
                        // do not add empty value rows
                        if (string.IsNullOrWhiteSpace(kvp[1])) continue;
                        if (!s_dictionary.ContainsKey(kvp[0])) s_dictionary.Add(kvp[0], kvp[1]);
                    }
                }
            }
        }

        static private string ToCurrentLocale(string str)
        {
            if (s_dictionary != null && s_dictionary.ContainsKey(str))
            {
                return s_dictionary[str];
            }
            if (s_dictionary != null) Logger.Info("Cannot translate: " + str);
            return str;
        }

        public static string Tr(string input, params object[] args)
        {
            // The text always goes through string.Format, so a translation containing format items
            // without matching arguments throws FormatException.
            return string.Format(ToCurrentLocale(input), args);
        }

        public string ITr(string txt, params object[] args)
        {
            return I18n.Tr(txt, args);
        }

    }
}
