/*
 * Reads a text configuration file into a case-sensitive dictionary that maps each key to every
 * value given for it, and looks values up ignoring case. LoadFile checks and resolves the path,
 * opens the file and hands it to ParseStream. ParseStream reads from the start, drops comments and
 * blank lines with CleanLine, joins brace blocks that span several lines, splits each entry at its
 * first '=' with TrySplit and appends it with AddValue. GetValue returns one value as it is, or
 * several joined with semicolons.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Hosting
{
    public static class ConfigFileParser
    {
        public static string GetValue(System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>> config, string key)
        {
            return FindValue(config, key);
        }

        public static System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>> LoadFile(string path)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(path.Trim()))
            {
                throw new System.Exception("path is null");
            }

            path = System.IO.Path.GetFullPath(path);
            if (!System.IO.File.Exists(path))
            {
                throw new System.Exception("Can't found \"" + path + "\"");
            }

            System.IO.FileStream stream = null;
            // The finally block disposes the stream even when parsing throws; ParseStream never
            // disposes its reader, so this is what closes the file.
            try
            {
                stream = System.IO.File.OpenRead(path);
                return ParseStream(stream);
            }
            finally
            {
                if (stream != null)
                {
                    stream.Dispose();
                }
            }
        }

        public static System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>> ParseStream(System.IO.FileStream stream)
        {
            if (stream == null)
            {
                return null;
            }

            // Rewinds so parsing starts at the first byte whatever the stream's position, so the
            // stream must be seekable.
            stream.Seek(0L, System.IO.SeekOrigin.Begin);
            System.IO.StreamReader reader = new System.IO.StreamReader(stream);
            System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>> result = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>();
            string key = "";
            string value = "";
            string line = null;
            // ReadLine gives null at the end, and the loop continues while data remains or the
            // current line is non-empty, so a last line with no trailing newline is still parsed.
            for (line = reader.ReadLine(); (!reader.EndOfStream || !string.IsNullOrEmpty(line)); line = reader.ReadLine())
            {
                line = CleanLine(line);
                if (string.IsNullOrEmpty(line))
                {
                    continue;
                }

                // Removes up to three spaces between '=' and '{' so the test below can require the
                // brace right after the first '='; 'k =  {a' becomes 'k ={a'.
                line = line.Replace("=   {", "={");
                line = line.Replace("=  {", "={");
                line = line.Replace("= {", "={");
                int equalsIndex = line.IndexOf("=");
                // A block starts when the first '{' directly follows the first '=' and the line
                // doesn't already end with '}'; later cleaned lines are appended with a space
                // until one ends in '}' or input runs out, so 'k={', 'a', '}' becomes 'k={ a }'
                // and the braces stay in the value.
                if (line.IndexOf('{') != -1 && line.IndexOf("{") == equalsIndex + 1 && !line.EndsWith("}"))
                {
                    string block = line;
                    // Lines read here are not seen again by the outer loop, which resumes with the
                    // line after the block.
                    for (line = reader.ReadLine(); (!string.IsNullOrEmpty(line) || !reader.EndOfStream); line = reader.ReadLine())
                    {
                        line = CleanLine(line);
                        if (string.IsNullOrEmpty(line))
                        {
                            continue;
                        }

                        block += " " + line;
                        if (block[block.Length - 1] == '}')
                        {
                            break;
                        }
                    }

                    key = "";
                    value = "";
                    if (TrySplit(block, ref key, ref value))
                    {
                        AddValue(result, key, value);
                    }
                }
                else
                {
                    key = "";
                    value = "";
                    if (TrySplit(line, ref key, ref value))
                    {
                        AddValue(result, key, value);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Compares lower-cased forms of every key, so 'Port' matches 'port'; if several stored
        /// keys differ only by case, the first one enumerated that has values wins.
        /// </summary>
        private static string FindValue(System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>> config, string key)
        {
            if (config == null)
            {
                return "";
            }

            key = key.ToLower();
            foreach (string entryKey in config.Keys)
            {
                if (entryKey.ToLower() != key)
                {
                    continue;
                }

                System.Collections.Generic.List<string> values = config[entryKey];
                if (values == null || values.Count < 1)
                {
                    continue;
                }

                // Lines 'a=1' and 'a=2' give '1;2'.
                if (values.Count == 1)
                {
                    return values[0];
                }
                else
                {
                    string[] items = values.ToArray();
                    return string.Join(";", items);
                }
            }

            return "";
        }

        /// <summary>
        /// Returns null or empty input unchanged, null for a blank line or one starting with '#' or
        /// '//', and otherwise the trimmed line cut at its first '#', so 'c=a#b' becomes 'c=a'.
        /// </summary>
        private static string CleanLine(string line)
        {
            if (string.IsNullOrEmpty(line))
            {
                return line;
            }

            line = line.Trim('\t', ' ');
            if (string.IsNullOrEmpty(line))
            {
                return null;
            }

            if (line[0] == '#')
            {
                return null;
            }

            if (line.StartsWith("//"))
            {
                return null;
            }

            int hashIndex = line.IndexOf('#');
            if (hashIndex > 0)
            {
                line = line.Substring(0, hashIndex).Trim('\t', ' ');
            }

            return line;
        }

        /// <summary>
        /// Repeated keys append in file order, so one key can hold many values.
        /// </summary>
        private static void AddValue(System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>> config, string key, string value)
        {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(value))
            {
                return;
            }

            if (config.ContainsKey(key))
            {
                config[key].Add(value);
                return;
            }

            config.Add(key, new System.Collections.Generic.List<string>());
            config[key].Add(value);
        }

        /// <summary>
        /// Fails with no '=' or with '=' first or last; key and value each pass through CleanLine,
        /// so a value starting with '#' or '//' also fails. 'a = b=c' gives key 'a' and value
        /// 'b=c'.
        /// </summary>
        private static bool TrySplit(string line, ref string key, ref string value)
        {
            if (string.IsNullOrEmpty(line))
            {
                return false;
            }

            int equalsIndex = line.IndexOf('=');
            if (equalsIndex == -1 || equalsIndex == 0 || equalsIndex == line.Length - 1)
            {
                return false;
            }

            key = line.Substring(0, equalsIndex);
            key = CleanLine(key);
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }

            value = line.Substring(equalsIndex + 1);
            value = CleanLine(value);
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            return true;
        }
    }
}
