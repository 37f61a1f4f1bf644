/*
 * Holds process-wide static settings shared by callers, including Unicode normalization choices
 * and MARC21 and 880 flags, plus a substring test for "=880".
 */
using System;
using System.Text;


namespace melinked_data
{
    public class StaticClass
    {
        public static bool bForceNormalization = false;
        public static System.Text.NormalizationForm UseNormalization = System.Text.NormalizationForm.FormKD;
        private static bool pIsMARC21 = false;

        /// <summary>
        /// Returns true when "=880" occurs anywhere in s, including at position zero; a null s
        /// throws.
        /// </summary>
        public static bool DoStupid880(string s)
        {
            if (s.IndexOf("=880") > -1)
            {
                return true;
            }

            return false;
        }

        public static bool IsMARC21Format
        {
            get { return pIsMARC21; }
            set { pIsMARC21 = value; }
        }

        private static bool p880SpecialRules = false;
        public static bool g880SpecialRules
        {
            get { return p880SpecialRules; }
            set { p880SpecialRules = value; }
        }
    }
}
