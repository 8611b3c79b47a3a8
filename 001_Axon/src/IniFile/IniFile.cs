/*
 * Reads and writes keys of one INI file through the Windows private-profile functions, with the
 * path fixed at construction. Failed reads fall back to defaults: an empty string, the given
 * integer, or for floats the given integer when the text is missing or fails to parse under the
 * current culture.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace IniFile
{
   public class IniFile
   {
      public string path;

      [DllImport("kernel32")]
      private static extern long WritePrivateProfileString(string section, string key, string value, string filePath);
      [DllImport("kernel32", EntryPoint = "GetPrivateProfileString")]
      private static extern Int32 GetPrivateProfileString(string section, string key,
         string defaultValue, StringBuilder retVal, Int32 size, string filePath);
      [DllImport("kernel32", EntryPoint = "GetPrivateProfileIntA")]
      private static extern Int32 GetPrivateProfileInt(string section, string key, Int32 defaultValue, string filePath);

      public IniFile(string INIPath)
      {
         path = INIPath;
      }

      public void IniWriteString(string section, string key, string value)
      {
         WritePrivateProfileString(section, key, value, this.path);
      }

      public string IniReadString(string section, string key)
      {
         // Values longer than the 255-character buffer come back truncated.
         var buffer = new StringBuilder(255);
         GetPrivateProfileString(section, key, "", buffer, 255, this.path);
         return buffer.ToString();
      }

      public void IniWriteInt(string section, string key, Int32 value)
      {
         WritePrivateProfileString(section, key, value.ToString(), this.path);
      }

      public Int32 IniReadInt(string section, string key, Int32 defaultValue)
      {
         // The profile function parses the integer itself and returns defaultValue when the key is
         // absent.
         return GetPrivateProfileInt(section, key, defaultValue, this.path);
      }

     public float IniReadFloat(string section, string key, Int32 defaultValue)
      {
         string val = this.IniReadString(section, key);
         float result;
         if (!float.TryParse(val, out result))
            return defaultValue;
         return result;
      }
   }
}
