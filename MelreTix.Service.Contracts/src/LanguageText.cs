/*
 * Maps a translated text entry between the workflow service's LanguageText and this serializable
 * contract. Each direction copies the default text, language identifier, language name and
 * translation, then passes both objects to BaseContract.Converter for the shared base members. A
 * null input to either direction yields null. The nested List carries a set of entries for
 * transport under ObjectList.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MelreTix.Service.Contracts
{
    [DataContract]
    public class LanguageText : BaseContract
    {
        [DataMember]
        public string DefaultText { get; set; }
        [DataMember]
        public string LanguageGuid { get; set; }
        [DataMember]
        public string LanguageName { get; set; }
        [DataMember]
        public string TranslatedText { get; set; }

        public class Converter
        {
            public static LanguageText Import(Obvetro.Workflow.AppService.LanguageText languagetext)
            {
                if (languagetext != null)
                {
                    var obj = new LanguageText
                    {
                        DefaultText = languagetext.DefaultText,
                        LanguageGuid = languagetext.LanguageGuid,
                        LanguageName = languagetext.LanguageName,
                        TranslatedText = languagetext.TranslatedText,
                    };
                    // Hands the service object and the built contract to the shared base
                    // converter, after the four text fields have already been set.
                    BaseContract.Converter.Import(languagetext, obj);
                    return obj;
                }
                return null;
            }

            public static Obvetro.Workflow.AppService.LanguageText Export(LanguageText languagetext)
            {
                if (languagetext != null)
                {
                    var obj = new Obvetro.Workflow.AppService.LanguageText
                    {
                        DefaultText = languagetext.DefaultText,
                        LanguageGuid = languagetext.LanguageGuid,
                        LanguageName = languagetext.LanguageName,
                        TranslatedText = languagetext.TranslatedText,
                    };
                    // The same hand-off in the export direction: the contract is the source and
                    // the new service object is the target.
                    BaseContract.Converter.Export(languagetext, obj);
                    return obj;
                }
                return null;
            }
        }

        [DataContract]
        public class List : ObjectList
        {
            [DataMember]
            public List<LanguageText> Items { get; set; }
        }
    }
}
