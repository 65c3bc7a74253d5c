/*
 * Shared read-only colors for background, text, primary accent, text on primary, and muted text.
 */
using System.Drawing;

namespace PptPointer {
 public static class PcTheme {
  public static readonly Color Background=Color.White,Text=Color.FromArgb(31,41,55),Primary=Color.FromArgb(37,99,235),OnPrimary=Color.White,Muted=Color.FromArgb(107,114,128);
 }
}
