using Solmeto.Translation;
using Xunit;

namespace Solmeto.Tests;

/// <summary>
/// Job 6: the translate popup's calls into GoogleTransService, against the stand-in endpoint.
/// </summary>
public class TranslationTests
{
    [Fact]
    public async Task TranslatesTextAndFetchesExtendedResults()
    {
        using var service = new GoogleTransService();

        var result = await service.TranslateAsync("good morning", "de");
        Assert.True(result.IsSuccess);
        Assert.Contains("good morning", result.TranslatedText);
        Assert.NotEqual("good morning", result.TranslatedText);
        Assert.False(string.IsNullOrEmpty(result.DetectedSourceLanguage));
        Assert.Equal("de", result.TargetLanguage);

        var (alternatives, examples, definitions) = await service.FetchExtendedAsync("good morning", "de");
        Assert.NotEmpty(alternatives!);
        Assert.NotEmpty(examples!);
        Assert.NotEmpty(definitions!);
        Assert.All(definitions!, d => Assert.False(string.IsNullOrEmpty(d.PartOfSpeech)));
    }

    [Fact]
    public async Task ErrorStatusGivesAFailureResult()
    {
        using var service = new GoogleTransService();

        var result = await service.TranslateAsync("hello", string.Empty);

        Assert.False(result.IsSuccess);
        Assert.Contains("400", result.ErrorMessage);
    }
}
