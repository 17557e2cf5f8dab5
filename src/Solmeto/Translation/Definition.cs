namespace Solmeto.Translation
{
    /// <summary>
    /// One dictionary definition of the source text, under its part of speech (e.g. "noun").
    /// </summary>
    public sealed record Definition(string PartOfSpeech, string Text);
}
