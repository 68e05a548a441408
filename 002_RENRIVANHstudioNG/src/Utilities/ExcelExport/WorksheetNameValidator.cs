/*
 * Builds a worksheet name from a prefix, base name and suffix, each run through RemoveIllegalChars
 * for the characters : \ / ? * [ ]. It trims the base name so the result stays at 30 characters or
 * fewer, and adds a counter _1, _2 and so on until no existing sheet has the same name, ignoring
 * case.
 */
using OfficeOpenXml;

using RENRIVAN.Common;

using System;
using System.Linq;

namespace RENRIVAN.HstudioNG.Utilities.ExcelExport
{
  public class WorksheetNameValidator
  {
    /// <summary>
    /// Excel worksheet names must be:
    /// Unique
    /// No longer than 31 characters
    /// Cannot contain any of these characters: : \ / ? * [ ]
    /// </summary>
    public string ValidateWorksheetName(ExcelWorkbook wb, string prepend, string name, string append)
    {
      if (string.IsNullOrEmpty(name))
      {
        throw new ArgumentNullException(nameof(name));
      }

      // A null or empty prefix or suffix becomes "", so the joining and the length arithmetic
      // below still work.
      prepend = !string.IsNullOrEmpty(prepend) ? prepend.RemoveIllegalChars(":\\/?*[]", "_") : "";
      append = !string.IsNullOrEmpty(append) ? append.RemoveIllegalChars(":\\/?*[]", "_") : "";
      name = name.RemoveIllegalChars(":\\/?*[]", "_");
      
      var i = 0;
      var origName = name;

      while(true)
      {
        var n = i > 0 ? "_" + i : "";
        name = prepend + origName + n + append;

        if(name.Length > 30)
        {
          // Shorten the name a bit, then try again
          var nameLength = 30 - prepend.Length - n.Length - append.Length;
          if(nameLength <= 0)
          {
            throw new ArgumentOutOfRangeException("No room for name");
          }

          // The cut is stored in origName, so later counters reuse the shortened base.
          origName = origName.Substring(0, nameLength);
          name = prepend + origName + n + append;
        }
        else if (!wb.Worksheets.Any(s => s.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase)))
        {
          break;
        }
        else
        {
          i++;
        }
      }

      return name;
    }
  }
}
