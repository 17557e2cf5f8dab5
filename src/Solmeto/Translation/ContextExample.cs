/*
 * Pairs a source text snippet with an optional translated counterpart.
 */
namespace Solmeto.Translation
{
    public sealed record ContextExample(string SourceSnippet, string? TranslatedSnippet = null);
}
