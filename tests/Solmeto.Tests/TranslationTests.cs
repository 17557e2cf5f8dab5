using Solmeto.Translation;
using Xunit;

namespace Solmeto.Tests;

/// <summary>
/// The translate popup's calls into GoogleTransService, against the stand-in endpoint, which hands
/// them on to apertium and WordNet.
/// </summary>
public class TranslationTests
{
    [Fact]
    public async Task TranslatesEnglishToSpanishAndSpanishToEnglish()
    {
        using var service = new GoogleTransService();

        // No source language is passed, so the result must report the one the endpoint detected.
        var toSpanish = await service.TranslateAsync("The cat is on the table.", "es");
        Assert.True(toSpanish.IsSuccess);
        Assert.Contains("gato", toSpanish.TranslatedText);
        Assert.Equal("en", toSpanish.DetectedSourceLanguage);

        var toEnglish = await service.TranslateAsync("El perro come pan.", "en");
        Assert.Contains("dog", toEnglish.TranslatedText);
        Assert.Equal("es", toEnglish.DetectedSourceLanguage);
    }

    [Fact]
    public async Task ExtendedFetchGivesDictionaryAlternativesAndWordNetGlossesAndExamples()
    {
        using var service = new GoogleTransService();

        // The three parts come back nullable, hence the null-forgiving operators in the checks
        // below.
        var (alternatives, examples, definitions) = await service.FetchExtendedAsync("table", "es");

        Assert.Contains("mesa", alternatives!);
        Assert.Contains(definitions!, d => d.PartOfSpeech == "noun" && d.Text.StartsWith("a piece of furniture"));
        Assert.Contains(examples!, e => e.SourceSnippet == "it was a sturdy table");
    }

    [Fact]
    public async Task TargetWithNoInstalledPairGivesAFailureResult()
    {
        using var service = new GoogleTransService();

        // German has no pair behind the endpoint; the call returns a failed result whose message
        // carries the HTTP 400 instead of throwing.
        var result = await service.TranslateAsync("hello", "de");

        Assert.False(result.IsSuccess);
        Assert.Contains("400", result.ErrorMessage);
    }
}
