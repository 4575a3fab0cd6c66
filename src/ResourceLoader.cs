/*
 * Reads tables embedded in the assembly and matches user input against lists of names. ReadCsv
 * turns a named resource into rows of fields. LoadTemplates reads the commands and maps tables
 * under a path, dropping each table's first row, into command templates and name pairs. FindMatch
 * returns the index of a single case-insensitive match and otherwise builds a markup message
 * listing the choices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

public sealed class ResourceLoader
{
    public static Stream OpenResource(string filename)
    {
        // GetManifestResourceStream returns null when no embedded resource has this exact name.
        return Assembly.GetExecutingAssembly().GetManifestResourceStream(filename);

    }

    public static string[][] ReadCsv(string resourceName)
    {
        Stream stream = OpenResource(resourceName);
        TextReader tr = new StreamReader(stream);
        string basicText = tr.ReadToEnd();
        tr.Close();
        // Carriage returns and line feeds both separate lines and empty pieces are dropped, so
        // Windows line endings and blank lines produce no rows.
        string[] temp = basicText.Split(new char[] {'\n', '\r'}, StringSplitOptions.RemoveEmptyEntries);
        
        string[][] retArray = new string[temp.Length][];

        for (int i = 0; i < temp.Length; i++)
        {
            // Empty fields are dropped, so a row a;;b gives two fields and later columns shift
            // left.
            retArray[i] = temp[i].Split(new char[] { ';', ','}, StringSplitOptions.RemoveEmptyEntries);
        }

        return retArray;
    }
    
    public static void LoadTemplates(string path, out List<MessageTemplate> commands, out List<KeyValuePair<string, string>> maps)
    {

        commands = new List<MessageTemplate>();

        int l = 0;
        foreach (string[] arr in ReadCsv(path + "/commands"))
        {
            // The post-increment makes this test false only for the first row, which is skipped.
            if (l++ != 0)
            {
                
                MessageTemplate cmd = new MessageTemplate();
                cmd.Key = arr[0];
                // Every row after the first needs at least two fields; fields from the third on
                // become parameters.
                cmd.Value = arr[1];

                for (int i = 2; i < arr.Length; i++)
                {
                    cmd.Parameters.Add(arr[i]);
                }

                commands.Add(cmd);

            }

        }
        
        maps = new List<KeyValuePair<string, string>>();

        l = 0;
        foreach (string[] arr in ReadCsv(path + "/maps"))
        {

            if (l++ != 0)
            {
                maps.Add(new KeyValuePair<string, string>(arr[0], arr[1]));
            }
        }

    }
   
    
    /// <summary>
    /// Index == -1 if none found.
    /// Index == -2 if multiple found.
    /// return empty text if only one found.
    /// </summary>
    public static int FindMatch(List<string> arr, string str, out string retstr)
    {
        retstr = string.Empty;
        
        int lastindex = -1;
        str = str.ToLower();

        for (int i = 0; i < arr.Count; i++)
        {
            // An exact match wins at once, even after partial ones: in the list dustbowl, dust,
            // searching dust returns 1 with an empty message.
            if (arr[i].ToLower() == str)
            {
                retstr = string.Empty;
                return i;
            }
            else if (arr[i].ToLower().Contains(str))
            {
                lastindex = i;
                // A second partial match sets the index to -2, and every later partial match lands
                // on -2 again.
                if (retstr != string.Empty)
                {
                    retstr += "<LineBreak/>";
                    lastindex = -2;
                }

                retstr += arr[i];
            }
        }

        if (lastindex == -1)
        {
            retstr = "Not found!";
            // Names are listed only when there are fewer than 10.
            if (arr.Count < 10)
            {
                retstr += "<LineBreak/>Avaible:";
                foreach (string s in arr)
                {
                    retstr += "<LineBreak/>" + s;
                }

            }
        }
        else if (lastindex == -2)
        {
            retstr = "Choose among " + str + "<Bold FontStyle=\"Oblique\">(?)</Bold><LineBreak/>" + retstr;
        }
        else
        {
            retstr = string.Empty;
        }

        return lastindex;
    }

    /// <summary>
    /// Matches on the values only; the index still points into arr, since values keeps the same
    /// order.
    /// </summary>
    public static int FindMatch(List<KeyValuePair<string, string>> arr, string str, out string retstr)
    {
        List<string> values = new List<string>();
        foreach (KeyValuePair<string, string> x in arr)
        {
            values.Add(x.Value);
        }

        return FindMatch(values, str, out retstr);
    }

    public sealed class MessageTemplate
    {
        public string Key;
        public string Value;
        public List<string> Parameters = new List<string>();
    }
}
