using Solmeto.Helpers;
using Xunit;

namespace Solmeto.Tests;

/// <summary>
/// The text of a capture is joined into one line and stripped of OCR noise before it is
/// translated.
/// </summary>
public class CaptureTextTests
{
    [Fact]
    public void CapturedLinesBecomeOneCleanLine()
    {
        var ocrText = "List Hotels |\r\nBook  Hotels •\nNow";

        var cleaned = ocrText.MakeStringSingleLine().StripTranslationNoise();

        Assert.Equal("List Hotels Book Hotels Now", cleaned);
        Assert.Equal("a|b", "a|b".StripTranslationNoise());
    }
}
