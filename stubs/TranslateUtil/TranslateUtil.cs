// Stand-in for the machine translation service that Localizer calls when the appSetting
// BuildTranslations is set. No translation service can be reached here, so every text comes back
// as it was given, and Localizer stores no translation for it.
namespace Obvetro.Workflow.AppService.Common
{
    public static class TranslateUtil
    {
        public static string GetTranslatedText(string text, string languageCode)
        {
            return text;
        }
    }
}
