/*
 * Switches the game's Localization between languages and checks the plug-in's tokens. Each test
 * sets English again in finally, so later tests still read English words.
 */
using Xunit;

namespace TameableAnimals.Tests
{
    // Job 9: the plug-in's words follow the language the game sets up.
    public class TranslationTests : WorldTest
    {
        [Fact]
        public void WordsFollowTheLanguageChanges()
        {
            Localization localization = Localization.instance;
            try
            {
                Assert.Equal("Hold", localization.Localize("$ta_hold"));
                localization.SetupLanguage("Spanish");
                Assert.Equal("Mantener", localization.Localize("$ta_hold"));
                Assert.Equal("Cervatillo", localization.Localize("$ta_baby_deer"));
            }
            finally
            {
                localization.SetupLanguage("English");
            }
        }

        [Fact]
        public void ALanguageWithoutItsOwnTextFallsBackToEnglish()
        {
            Localization localization = Localization.instance;
            try
            {
                localization.SetupLanguage("Spanish");
                // Spanish is set first, so German showing English proves that the Spanish words
                // are replaced, not left over.
                localization.SetupLanguage("German");
                Assert.Equal("Hold", localization.Localize("$ta_hold"));
                Assert.Equal("Fawn", localization.Localize("$ta_baby_deer"));
            }
            finally
            {
                localization.SetupLanguage("English");
            }
        }
    }
}
