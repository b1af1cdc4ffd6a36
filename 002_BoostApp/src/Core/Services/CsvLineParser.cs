/*
 * Splits one line of comma-separated text into field strings. Commas inside double quotes are kept
 * as data, and a doubled quote inside quotes becomes one literal quote character.
 */
using System.Text;

namespace Boost.App.Core.Services;

/// <summary>
/// RFC 4180 CSV line parser supporting quoted fields.
/// </summary>
public static class CsvLineParser
{
  public static List<string> Parse(string line)
  {
    var fields = new List<string>();
    var current = new StringBuilder();
    bool inQuotes = false;

    for (int i = 0; i < line.Length; i++)
    {
      char ch = line[i];

      if (inQuotes)
      {
        // Inside quotes, a pair of quotes yields one quote and a lone quote ends the quoted run;
        // e.g. "a""b",c gives a"b and c.
        if (ch == '"')
        {
          // Peek ahead for escaped quote
          if (i + 1 < line.Length && line[i + 1] == '"')
          {
            current.Append('"');
            i++; // Skip next quote
          }
          else
          {
            inQuotes = false;
          }
        }
        else
        {
          current.Append(ch);
        }
      }
      else
      {
        if (ch == '"')
        {
          inQuotes = true;
        }
        else if (ch == ',')
        {
          // A comma outside quotes closes the current field, so a trailing comma leaves an empty
          // last field: a, gives a and an empty string.
          fields.Add(current.ToString());
          current.Clear();
        }
        else
        {
          current.Append(ch);
        }
      }
    }

    // Add last field
    fields.Add(current.ToString());

    return fields;
  }
}
