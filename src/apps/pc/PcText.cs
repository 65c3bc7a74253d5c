/*
 * Returns the Korean text when the UI culture's language is Korean, otherwise English.
 */
using System.Globalization;

namespace PptPointer {
 public static class PcText {
  public static string Get(string ko,string en){ return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName=="ko"?ko:en; }
 }
}
