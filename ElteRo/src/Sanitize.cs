using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ElteRo
{
  static class Sanitize
  {
    // Limit file name roots to 80 characters, lowest common denominator max file name length is some unix filesystems
    // reserve 128 bytes for names. Sharing is caring.
    public const int MaxFileNameRootLength = 80;

    // Scene names are limited to lowercase alphanumerics, underscores, dashes.
    // The first letter cannot be a dash.
    private readonly static Regex nonSceneNameCharRegex = new Regex("[^a-z0-9_-]");
    // Letters (both upper case and lower case), digits, underscores, dots and dashes
    private readonly static Regex nonSaneFileNameCharRegex = new Regex(@"[^A-Za-z0-9_.-]");
    // Two or more consecutive dots
    private readonly static Regex dotSequenceRegex = new Regex(@"\.\.+");

    // android blocks file names that exactly match a DOS device name with an extension of any type, e.g. CON.jpg
    // https://stackoverflow.com/questions/20784752/installing-an-app-with-a-resource-named-nul-png-on-an-android-device
    private readonly static string[] dosDeviceFileNames = { "CON", "PRN", "AUX", "NUL", "COM1", "COM2", "COM3", "COM4", "LPT1", "LPT2", "LPT3" };

    /// <summary>
    /// Make the input string suitable for used as the file name of a Fennorix scene JSON file.
    /// </summary>
    /// <param name="sceneName">scene name</param>
    /// <returns>sanitized scene name</returns>
    public static string SaneSceneName(string sceneName)
    {
      // Compatibility normalization first, so full-width and ligature forms turn into plain
      // characters before filtering.
      sceneName = sceneName.Normalize(NormalizationForm.FormKC);
      sceneName = sceneName.ToLower();
      sceneName = nonSceneNameCharRegex.Replace(sceneName, "_");
      if (sceneName.Length > 0 && sceneName[0] == '-')
      {
        // scene names cannot start with a dash
        sceneName = '_' + sceneName.Substring(1);
      }
      return sceneName;
    }

    public static string ShortenFileNameRoot(string fileNameRoot, int maxLength)
    {
      if (fileNameRoot.Length > maxLength)
      {
        // Keeps maxLength characters in total by ending with an underscore. Example: a 100-char
        // root with max 80 becomes 79 chars plus '_'.
        return fileNameRoot.Substring(0, maxLength - 1) + '_';
      }
      return fileNameRoot;
    }

    /// <summary>
    /// Make the input string suitable for use as a file name.
    /// See https://en.wikipedia.org/wiki/Filename#Comparison_of_filename_limitations
    /// </summary>
    /// <param name="fileName">file name</param>
    /// <returns>sanitized file name</returns>
    public static string SaneFileName(string fileName)
    {
      // An empty name would otherwise produce an empty file name.
      if (fileName == "")
      {
        return "_";
      }

      Util.SplitFileName(fileName, out string fileNameRoot, out string extension);

      // Only the extension is lowercased; the root keeps its case.
      fileName = fileNameRoot + extension.ToLower();
      fileName = fileName.Normalize(NormalizationForm.FormKC);
      fileName = nonSaneFileNameCharRegex.Replace(fileName, "_");

      // coun't start with a dot (since it would mark it as hidden on some systems)
      // can't end with a dot (since dot is a name delimiter, e.g. on Windows)
      // Replace leading and trailing dots with underscores
      var strippedLeadingDots = fileName.TrimStart('.');
      var leadingDotsLength = fileName.Length - strippedLeadingDots.Length;
      var strippedDoubleEndedDots = strippedLeadingDots.TrimEnd('.');
      var trailingDotsLength = strippedLeadingDots.Length - strippedDoubleEndedDots.Length;
      fileName = new string('_', leadingDotsLength) + strippedDoubleEndedDots + new string('_', trailingDotsLength);

      // A run of dots becomes underscores ending in one dot. Example: "a...b" becomes "a__.b".
      fileName = dotSequenceRegex.Replace(fileName, match => new string('_', match.Length - 1) + ".");
      // Compares the part before the first dot case-insensitively against device names; a match
      // gets a leading underscore.
      if (dosDeviceFileNames.Contains(fileName.Split('.')[0].ToUpper()))
      {
        fileName = "_" + fileName;
      }

      // split it again and shorten if necessary
      Util.SplitFileName(fileName, out fileNameRoot, out extension);
      fileName = ShortenFileNameRoot(fileNameRoot, MaxFileNameRootLength) + extension;

      return fileName;
    }
  }
}
