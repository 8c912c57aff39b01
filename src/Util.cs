/*
 * Static helpers that escape and unescape four XML characters and start a program through the
 * shell.
 */
using System;
using System.Diagnostics;

namespace MWP_API
{
  class Util
  {
    #region XML encoding

    public static string FastXmlDecode(string xml)
    {

      string s = xml;

      s = s.Replace("&lt;", "<");
      s = s.Replace("&gt;", ">");
      s = s.Replace("&quot;", "\"");
      // Decoding &amp; last keeps "&amp;lt;" as the literal text "&lt;" instead of turning it into
      // "<".
      s = s.Replace("&amp;", "&");

      return s;
    }

    public static string FastXmlEncode(string xml)
    {

      string s = xml;

      // Escaping & first stops the ampersands of the entities added below from being escaped
      // again.
      s = s.Replace("&", "&amp;");
      s = s.Replace("<", "&lt;");
      s = s.Replace(">", "&gt;");
      s = s.Replace("\"", "&quot;");

      return s;
    }

    #endregion

    #region Run program

    public static bool Shell( string ExeName, string Arguments,
       ProcessWindowStyle WindowStyle, bool WaitForExit  )
    {

      Process proc = new Process();
      if (Arguments =="" ) 
        proc.StartInfo = new ProcessStartInfo(ExeName);
      else

        proc.StartInfo = new ProcessStartInfo(ExeName, Arguments);

      proc.StartInfo.WindowStyle = WindowStyle;
      proc.StartInfo.UseShellExecute = true;
      // The result is whether Start succeeded, not the program's exit code.
      Boolean RetVal = proc.Start();

      if (WaitForExit) proc.WaitForExit();
      proc.Dispose();

      return RetVal;

    }

    #endregion
  }
}
