/*
 * Checks language switching. TextLibrary.SetLanguage must change what Localization.Get and
 * validation messages return, every text key looked up in the add-in's sources must exist in each
 * translation, and the language chooser must open on the last language and close unchanged on OK.
 * Language is process-wide static state, so each test sets English back.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ViewRanger.Commands;
using ViewRanger.UI;
using ViewRanger.ViewRange;
using Xunit;

namespace ViewRanger.Tests
{
    public class LanguageTests
    {
        [Fact]
        public void SetLanguageSwitchesTheTextsAndEnglishFallsBack()
        {
            try
            {
                TextLibrary.SetLanguage(ViewRangerLanguage.GERMAN);
                Assert.Equal("Sprache", Localization.Get("Ribbon_SelectLanguage", "Language"));
                Assert.Equal("Übernehmen", Localization.Get("Dialog_Apply", "Apply"));
                // A key with no entry returns the fallback text passed in.
                Assert.Equal("Unheld", Localization.Get("No_Such_Key", "Unheld"));
                // Raising only the cut plane to 1 breaks the rule that the top plane must be at or
                // above the cut, and the message comes back in German.
                new ViewRangeEdit { Cut = { AbsoluteElevation = 1 } }.IsValid(out string message);
                Assert.Equal("Die obere Ebene muss auf oder über der Schnittebene liegen.", message);

                TextLibrary.SetLanguage(ViewRangerLanguage.ENGLISH);
                Assert.Equal("Language", Localization.Get("Ribbon_SelectLanguage", "Language"));
            }
            finally
            {
                TextLibrary.SetLanguage(ViewRangerLanguage.ENGLISH);
            }
        }

        [Theory]
        [InlineData("hu")]
        [InlineData("uk")]
        [InlineData("ru")]
        [InlineData("fr")]
        [InlineData("es")]
        [InlineData("de")]
        [InlineData("zh-Hans")]
        [InlineData("zh-Hant")]
        [InlineData("it")]
        [InlineData("be")]
        [InlineData("ja")]
        public void EachTranslationHoldsEveryKeyTheCodeLooksUp(string culture)
        {
            // Climbs from the test output folder to the add-in's source tree.
            string sources = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "003_ViewRanger", "src");
            // Collects the first string-literal argument of each Localization.Get or
            // GetLocalizedText call. \w+ matches only keys made of letters, digits and
            // underscores, and Distinct counts each key once.
            string[] keys = Directory.GetFiles(sources, "*.cs", SearchOption.AllDirectories)
                .SelectMany(file => Regex.Matches(File.ReadAllText(file), @"(?:Localization\.Get|GetLocalizedText)\(\s*""(\w+)""").Cast<Match>())
                .Select(match => match.Groups[1].Value)
                .Distinct()
                .ToArray();
            // With tryParents false, only that culture's own resources are searched, so a missing
            // key is not covered by the English fallback.
            var translations = ViewRangerResources.ResourceManager.GetResourceSet(new CultureInfo(culture), true, false);

            // Pins the number of distinct keys, so adding or removing a lookup makes this test
            // fail until the count is updated.
            Assert.Equal(43, keys.Length);
            Assert.All(keys, key => Assert.NotNull(translations.GetString(key)));
        }

        [Fact]
        public void ChooserPreselectsTheLastLanguageAndOkWithoutAChangeClosesUnchanged()
        {
            ChooseLanguage.LastSetLanguage = ViewRangerLanguage.CHINESE_TRADITIONAL;
            ChooseLanguage dialog = null;
            bool traditionalChecked = false, japaneseChecked = true;
            EventHandler pressOk = null;
            // ShowDialog blocks inside Execute, but its modal loop raises Application.Idle. The
            // handler returns until the chooser is open, then unsubscribes so it runs once,
            // records the two radio buttons and clicks OK.
            pressOk = (sender, args) =>
            {
                dialog = Application.OpenForms.OfType<ChooseLanguage>().FirstOrDefault();
                if (dialog == null)
                {
                    return;
                }

                Application.Idle -= pressOk;
                Control group = dialog.Controls["groupBox1"];
                traditionalChecked = ((RadioButton)group.Controls["radioButton11"]).Checked;
                japaneseChecked = ((RadioButton)group.Controls["radioButton12"]).Checked;
                ((Button)dialog.Controls["button1"]).PerformClick();
            };
            Application.Idle += pressOk;
            string message = string.Empty;

            Result result = new ChooseLanguage_Command().Execute(null, ref message, new ElementSet());

            // Reset before asserting, so a failure leaves no changed language for later tests.
            ChooseLanguage.LastSetLanguage = ViewRangerLanguage.ENGLISH;
            Assert.Equal(Result.Succeeded, result);
            Assert.True(traditionalChecked);
            Assert.False(japaneseChecked);
            Assert.False(dialog.WasChanged);
            Assert.False(dialog.Visible);
        }
    }
}
