/*
 * Looks up translated text for the token's language and bulk-builds missing translations.
 * Translate and GetLanguageText both go through GetLanguangeText, which hands the phrase to
 * LanguageTextService for the token's language. TranslateLanguagesFromConfig reads a list of
 * language names from the BuildTranslations app setting. For each of those languages it fills in
 * the phrases it lacks, using the default-language phrases as the source and TranslateUtil to
 * produce the text.
 */
using System;

using System.Configuration;

using System.Collections.Generic;
namespace Obvetro.Workflow.AppService.Common
{
    public class Localizer
    {
        Token _token;
        public Localizer(Token token)
        {
            _token = token;
        }

        public string Translate(string defaulttext) 
        {
            return GetLanguageText(defaulttext).TranslatedText;        
        }

        public LanguageText GetLanguageText(string defaulttext) 
        {
            return GetLanguangeText(defaulttext, _token.Language, null);
        }

        public LanguageText GetLanguangeText(string DefaultText, string LanguageSID, string sort)
        {
            LanguageText lt = new LanguageText();
            // With an empty data instance ID, or null or empty text, the service is skipped and a
            // LanguageText is returned whose TranslatedText is the input itself.
            if (_token.GetDataInstance().ID == string.Empty || DefaultText == null || DefaultText == string.Empty) { lt.TranslatedText = DefaultText; return lt; }

            LanguageText.LanguageTextService txtSvc = new LanguageText.LanguageTextService(_token);
            lt = txtSvc.GetLanguagePhrase(DefaultText, LanguageSID);

            return lt;
        }
        public void TranslateLanguagesFromConfig()
        {
            // Runs only when BuildTranslations is set; its value is split on commas, so
            // "French,German" gives two passes.
            if (ConfigurationManager.AppSettings["BuildTranslations"] != null)
            {
                Language.LanguageService lsvc = new Language.LanguageService(_token);
                LanguageText.LanguageTextService txtSvc = new LanguageText.LanguageTextService(_token);

                // Every phrase stored for the default language; these are the source texts to
                // translate.
                List<LanguageText> l = txtSvc.FilteredList(string.Empty, lsvc.GetDefaultLanguageSID(), string.Empty);
                string[] arrLang = ConfigurationManager.AppSettings["BuildTranslations"].Split(",".ToCharArray());

                for (int i = 0; i < arrLang.Length; i++)
                {
                    Language lang = lsvc.GetLanguageByName(arrLang[i]);
                    // Languages without a TranslationCode are passed over.
                    if (lang.TranslationCode != "")
                    {
                        foreach (LanguageText lt in l)
                        {
                            // A phrase is translated only when this language has no entry for it
                            // yet, so running again does not add duplicates.
                            if (txtSvc.FilteredList(lt.DefaultText, lang.SID, string.Empty).Count == 0)
                            {
                                LanguageText txt = new LanguageText();
                                txt.DefaultText = lt.DefaultText; txt.LanguageGuid = lang.SID;
                                // A trailing colon is dropped before translating, so "Name:" is
                                // sent as "Name"; txt.DefaultText was copied on the line above, so
                                // it keeps the colon.
                                if (lt.DefaultText.Trim().EndsWith(":"))
                                    lt.DefaultText = lt.DefaultText.Trim().Remove(lt.DefaultText.Trim().Length - 1);
                                txt.TranslatedText = TranslateUtil.GetTranslatedText(lt.DefaultText, lang.TranslationCode);
                                // Inserted only when the result is not blank, differs from the
                                // source text, and the source's translated text contains no
                                // "<img".
                                if (txt.TranslatedText.Trim() != string.Empty && txt.TranslatedText.Trim() != "" && txt.TranslatedText != lt.DefaultText && !lt.TranslatedText.Contains("<img"))
                                    txtSvc.Insert(txt);
                            }
                        }
                    }
                }
            }
        }
    }
}
