// Stand-in for the online translation service, which can't be reached from here: it translates
// nothing and returns the text marked with the target language, "en-es" giving "[es] text".
public static class Yandex
{
  public static string Translate(string text, string lang)
  {
    return "[" + lang.Substring(lang.IndexOf('-') + 1) + "] " + text;
  }
}
