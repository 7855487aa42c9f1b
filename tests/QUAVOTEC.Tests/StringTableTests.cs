/*
 * Checks the string tables against the code that reads them. Keys are collected by scanning the
 * source files, and each key must have text in both tables. The tests also check that formatted
 * texts use their arguments and that the localization indexer reads the table of the current
 * language.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using QUAVOTEC.ViewModels;
using Xunit;

namespace QUAVOTEC.Tests
{
    public class StringTableTests
    {
        private static readonly ResourceManager Strings = new ResourceManager("QUAVOTEC.Resources.Strings", typeof(LocalizationViewModel).Assembly);

        // Each table on its own, with no fallback to the other: Chinese is the neutral table.
        private static readonly ResourceSet[] Tables =
        {
            Strings.GetResourceSet(CultureInfo.InvariantCulture, true, false),
            Strings.GetResourceSet(new CultureInfo("en-US"), true, false),
        };

        /// <summary>
        /// CallerFilePath fills in this file's path at compile time, so src is found two folders
        /// above the test folder whatever the working directory is when the tests run.
        /// </summary>
        private static string SourceDir([CallerFilePath] string thisFile = "") =>
            Path.Combine(Path.GetDirectoryName(thisFile), "..", "..", "src");

        // The keys that MainViewModel and the windows read through Localization, and the serial
        // service's error keys.
        private static IEnumerable<string> KeysRead()
        {
            string src = SourceDir();
            var text = File.ReadAllText(Path.Combine(src, "MainViewModel.cs"))
                + string.Concat(Directory.GetFiles(src, "*.xaml", SearchOption.AllDirectories).Select(File.ReadAllText));
            // Matches Localization["key"] in C# and Path=[key] in XAML bindings; the quotes are
            // optional and group 1 is the key.
            var keys = Regex.Matches(text, @"(?:Localization|Path=)\[""?(\w+)""?\]").Select(m => m.Groups[1].Value);
            // Only quoted literals that start with port_ count as keys from the service.
            var serviceKeys = Regex.Matches(File.ReadAllText(Path.Combine(src, "Service", "SerialPortService.cs")), @"""(port_\w+)""")
                .Select(m => m.Groups[1].Value);
            return keys.Concat(serviceKeys).Distinct();
        }

        [Fact]
        public void EveryKeyReadHasItsOwnTextInBothTables()
        {
            var keys = KeysRead().ToList();
            // Makes sure the scan itself still works; if the paths or patterns found nothing, the
            // loop below would pass on an empty list.
            Assert.Contains("gear_unknow", keys);
            Assert.Contains("port_settings_err", keys);
            Assert.Contains("menu_language", keys);
            foreach (var table in Tables)
            {
                // A key counts as missing when the table lacks it or its text is empty.
                var missing = keys.Where(k => string.IsNullOrEmpty(table.GetString(k))).ToList();
                Assert.Empty(missing);
            }
        }

        [Fact]
        public void FormattedKeysTakeTheirArguments()
        {
            foreach (var table in Tables)
            {
                foreach (var key in new[] { "total_num", "total_page", "obtained_groups", "units_err", "data_err", "save_url", "port_busy", "port_io_err", "port_settings_err" })
                    Assert.Contains("X", string.Format(table.GetString(key), "X", "Y"));
                // The serial service's errors also take the exception's message.
                foreach (var key in new[] { "port_busy", "port_io_err", "port_settings_err" })
                    Assert.Contains("Y", string.Format(table.GetString(key), "X", "Y"));
            }
        }

        [Fact]
        public void IndexerReadsTheCurrentTable_NullForAnUnknownKey()
        {
            // SaveDataToFile falls back to "Error" on null.
            Assert.Null(LocalizationViewModel.Instance["no_such_key"]);
            // Index 1 is en-US; any other language is compared with the neutral table.
            var current = Tables[LocalizationViewModel.Instance.GetLanguage() == "en-US" ? 1 : 0];
            Assert.Equal(current.GetString("app_title"), LocalizationViewModel.Instance["app_title"]);
        }
    }
}
