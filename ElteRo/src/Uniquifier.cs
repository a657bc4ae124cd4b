using System.Collections.Generic;
using System.IO;

namespace ElteRo
{
  /// <summary>
  /// Maps source paths to unique sanitized file names, comparing roots case-insensitively.
  /// </summary>
  class FileNameUniquifier
  {
    private readonly Dictionary<string, string> pathToFileName = new Dictionary<string, string>();
    private readonly Dictionary<string, int> rootToLastSuffix = new Dictionary<string, int>();

    // Return the same string for the same path, else a different string. The returned strings are suitable
    // for use as file names.
    public string GetUniqueSaneFileName(string path)
    {
      if (pathToFileName.TryGetValue(path, out string fileName))
      {
        return fileName;
      }

      fileName = Sanitize.SaneFileName(Path.GetFileName(path));

      Util.SplitFileName(fileName, out string fileNameRoot, out string extension);

      string uniqueRoot = fileNameRoot.ToLower();
      if (rootToLastSuffix.TryGetValue(uniqueRoot, out int lastSuffix))
      {
        // see if there's an available tagged root name that's never been used as a root before, e.g. if foo and foo.001 are taken, use foo.002 if available
        int newSuffix = lastSuffix;
        string taggedRoot;
        do
        {
          newSuffix++;
          // +1 for the dot, shorten the core file name so the suffix always fits in max length
          var suffixString = $".{newSuffix:D3}";
          // The root is shortened so root plus suffix such as ".001" still fits the 80-character
          // limit.
          taggedRoot = Sanitize.ShortenFileNameRoot(fileNameRoot, Sanitize.MaxFileNameRootLength - suffixString.Length) + suffixString;
          uniqueRoot = taggedRoot.ToLower();
        } while (rootToLastSuffix.ContainsKey(uniqueRoot));

        // record that this suffix on the original file name root is used
        rootToLastSuffix[fileNameRoot.ToLower()] = newSuffix;

        // remember this colliding root so other collisions don't use it
        rootToLastSuffix[uniqueRoot] = 0;

        fileName = taggedRoot + extension;
      }
      else
      {
        rootToLastSuffix[uniqueRoot] = 0;
      }

      pathToFileName[path] = fileName;
      return fileName;
    }
  }

  /// <summary>
  /// Produces names unique within this instance; every result is recorded so it cannot be returned
  /// again for any prefix.
  /// </summary>
  class NameUniquifier
  {
    private readonly Dictionary<string, int> prefixCount = new Dictionary<string, int>();

    // make a unique name given a prefix, basically "{prefix}" or "{prefix}.{DDD}" where DDD is a 3 digit number
    public string GetUniqueName(string prefix)
    {
      if (!prefixCount.TryGetValue(prefix, out int count))
      {
        count = 0; // first result should be prefix
      }
      string unique;
      do
      {
        // Counts above 999 produce more than three digits, since PadLeft only pads.
        unique = prefix + (count == 0 ? "" : "." + count.ToString().PadLeft(3, '0'));
        count++;
      } while (prefixCount.ContainsKey(unique));

      // Storing the next count lets the following request for this prefix skip suffixes already
      // tried.
      prefixCount[prefix] = count;
      prefixCount[unique] = 1;
      return unique;
    }
  }
}
