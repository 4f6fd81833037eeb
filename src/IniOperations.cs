/*
 * Keeps settings in a line-based INI file. Every call reads the whole file afresh, and no lines
 * are held in memory between calls. FindKey walks the lines to find a key inside a named section,
 * matching names without regard to case. The readers return the caller's default when nothing
 * matches. WriteString reloads the lines, replaces the matching line or inserts a new one, and
 * writes the whole file back, so comments, blank lines and other sections survive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Serilog;

namespace officeai_server_app
{
    /// <summary>
    /// 读写INI配置文件（[section] 与 key=value 行）。
    /// </summary>
    public class IniOperations
    {
        private string _FilePath { get; set; }

        private ILogger _Logger { get; set; }

        public IniOperations(string filePath, ILogger logger)
        {
            _FilePath = filePath;
            _Logger = logger;
        }

        /// <summary>
        /// 读取字符串，文件、节或键不存在时返回默认值。
        /// </summary>
        public string ReadString(string section, string key, string defaultValue)
        {
            if (!File.Exists(_FilePath))
                return defaultValue;

            var lines = File.ReadAllLines(_FilePath);
            var index = FindKey(lines, section, key, out _);
            return index < 0 ? defaultValue : lines[index].Substring(lines[index].IndexOf('=') + 1).Trim();
        }

        /// <summary>
        /// 读取布尔值，值不存在、不是布尔值或读取失败时返回默认值。
        /// </summary>
        public bool ReadBool(string section, string key, bool defaultValue)
        {
            // ReadString has no handler of its own, so file I/O errors from it end up in this
            // catch. bool.TryParse accepts only true or false in any case, so 'yes' or '1' also
            // yields the default.
            try
            {
                return bool.TryParse(ReadString(section, key, ""), out var value) ? value : defaultValue;
            }
            catch (Exception ex)
            {
                _Logger.Error(ex, "读取ini文件失败");
                return defaultValue;
            }
        }

        /// <summary>
        /// 写入字符串：替换已有的键或添加键（及其节），保留其他行，首次写入时创建文件及目录。
        /// </summary>
        public void WriteString(string section, string key, string value)
        {
            try
            {
                var lines = File.Exists(_FilePath) ? File.ReadAllLines(_FilePath).ToList() : new List<string>();
                var index = FindKey(lines, section, key, out var sectionEnd);
                var line = key + "=" + value;
                if (index >= 0)
                {
                    lines[index] = line;
                }
                else if (sectionEnd >= 0)
                {
                    // Inserts after the section's last non-blank line, which keeps a blank
                    // separator below the new key. With '[general]' at 1 and keys at 2 and 3,
                    // sectionEnd is 4 and the new key goes in at 4.
                    lines.Insert(sectionEnd, line);
                }
                else
                {
                    // No such section exists, so a header and the key are appended at the end with
                    // no blank line before them.
                    lines.Add("[" + section + "]");
                    lines.Add(line);
                }

                // GetFullPath makes a bare file name resolve to the current folder instead of an
                // empty directory name.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_FilePath)));
                File.WriteAllLines(_FilePath, lines);
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so callers cannot tell that a write failed.
                _Logger.Error(ex, "写入ini文件失败");
            }
        }

        /// <summary>
        /// 写入布尔值（true/false）。
        /// </summary>
        public void WriteBool(string section, string key, bool value)
        {
            WriteString(section, key, value ? "true" : "false");
        }

        /// <summary>
        /// 返回节中该键所在的行号，没有时返回-1；sectionEnd 为节中最后一个非空行之后的行号，节不存在时为-1。
        /// </summary>
        private static int FindKey(IList<string> lines, string section, string key, out int sectionEnd)
        {
            sectionEnd = -1;
            var inSection = false;
            for (var i = 0; i < lines.Count; i++)
            {
                var line = lines[i].Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // Header names are trimmed inside the brackets, so '[ General ]' matches
                    // 'general'. Each header with a matching name turns inSection back on, so a
                    // repeated section is searched too and the first match wins.
                    inSection = string.Equals(line.Substring(1, line.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                    if (inSection)
                        sectionEnd = i + 1;
                    continue;
                }

                // Blank lines do not move sectionEnd, but any other line in the section does,
                // comment lines included.
                if (!inSection || line.Length == 0)
                    continue;

                sectionEnd = i + 1;
                var separator = line.IndexOf('=');
                // 'separator > 0' skips lines that start with '='. The key part is trimmed and
                // compared ignoring case, so 'Auto_Start = x' matches 'auto_start'.
                if (separator > 0 && string.Equals(line.Substring(0, separator).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return i;
            }

            return -1;
        }
    }
}
