// Stand-in for the translate endpoint's engine: it hands the work on to Debian's apertium (the
// translation, and alternatives from the pair's bilingual dictionary) and WordNet (definitions and
// examples of English words). Both must be installed; see the README.
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace GleanApi
{
    /// <summary>Answers <c>GET /translate_a/single</c> in the shape the app's GoogleTransService reads.</summary>
    internal static class Translator
    {
        /// <summary>
        /// The answer as a nested array: [0] segments [translated, source] (dt=t), [2] the source
        /// language, [5] alternatives (dt=at); for an English source, [12] definitions (dt=md) and
        /// [13] examples (dt=ex). 400 when no installed apertium pair goes from sl to tl.
        /// </summary>
        public static async Task<IResult> AnswerAsync(HttpRequest req)
        {
            var text = req.Query["q"].ToString();
            var target = req.Query["tl"].ToString();
            var source = req.Query["sl"].ToString();
            var dt = req.Query["dt"].ToArray();
            if (text.Length == 0)
            {
                return Results.Text("There is no text to translate.", statusCode: 400);
            }

            var to = ThreeLetterCode(target);
            var from = source is "" or "auto" ? null : ThreeLetterCode(source);
            var modes = (await RunAsync("apertium", ["-l"], string.Empty))
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // With sl empty or "auto", this takes the first pair that apertium -l lists into the
            // target language, so the language returned at [2] is that pair's source rather than
            // one found in the text; Google Translate instead detects the source language from q.
            var mode = modes.FirstOrDefault(m => m.Split('-') is [var f, var t] && t == to && (from is null || f == from));
            if (mode is null)
            {
                return Results.Text($"No installed apertium pair translates {(from is null ? "auto" : source)} to '{target}'.", statusCode: 400);
            }

            var sourceLanguage = mode.Split('-')[0];
            var answer = new List<object?> { null, null, TwoLetterCode(sourceLanguage) };

            void Put(int index, object value)
            {
                while (answer.Count <= index)
                {
                    answer.Add(null);
                }

                answer[index] = value;
            }

            if (dt.Contains("t"))
            {
                var translated = (await RunAsync("apertium", ["-u", mode], text)).TrimEnd();
                answer[0] = new[] { new object?[] { translated, text, null, null, 1 } };
            }

            if (dt.Contains("at"))
            {
                // ^table<n><sg>/mesa<n><f><sg>/tabla<n><f><sg>$: the source word, then each translation.
                var modeFile = await File.ReadAllTextAsync($"/usr/share/apertium/modes/{mode}.mode");
                string Data(string suffix) => Regex.Match(modeFile, $@"'([^']+\.{Regex.Escape(suffix)})'").Groups[1].Value;
                var lookup = await RunAsync("sh", ["-c", $"lt-proc '{Data("automorf.bin")}' | apertium-tagger -g '{Data("prob")}' | apertium-pretransfer | lt-proc -b '{Data("autobil.bin")}'"], text);
                Put(5, Regex.Matches(lookup, @"\^([^/$]*)((?:/[^/$]*)*)\$").Select(unit => new object?[]
                {
                    unit.Groups[1].Value.Split('<')[0],
                    null,
                    unit.Groups[2].Value.Split('/', StringSplitOptions.RemoveEmptyEntries)
                        .Select(translation => translation.Split('<')[0])
                        .Where(lemma => lemma.Length > 0 && lemma[0] != '*')
                        .Distinct()
                        .Select(lemma => new object[] { lemma, 0, true, false })
                        .ToArray(),
                }).ToArray());
            }

            if (sourceLanguage == "eng" && (dt.Contains("md") || dt.Contains("ex")))
            {
                // "Overview of noun table", then senses as "2. (25) table -- (gloss; "example")".
                var definitions = new List<object[]>();
                var examples = new List<object[]>();
                List<object[]>? senses = null;
                foreach (var line in (await RunAsync("wn", [text.Trim(), "-over"], string.Empty)).Split('\n'))
                {
                    if (Regex.Match(line, @"^Overview of (\w+) ") is { Success: true } heading)
                    {
                        senses = [];
                        definitions.Add([heading.Groups[1].Value, senses]);
                    }
                    else if (senses is not null && Regex.Match(line, @"^\d+\. .*? -- \((.*)\)\s*$") is { Success: true } sense)
                    {
                        var gloss = sense.Groups[1].Value;
                        var firstExample = gloss.IndexOf("; \"", StringComparison.Ordinal);
                        senses.Add([firstExample < 0 ? gloss : gloss[..firstExample]]);
                        examples.AddRange(Regex.Matches(gloss, "\"([^\"]*)\"").Select(m => new object[] { m.Groups[1].Value }));
                    }
                }

                if (dt.Contains("md") && definitions.Count > 0)
                {
                    Put(12, definitions);
                }

                if (dt.Contains("ex") && examples.Count > 0)
                {
                    Put(13, new[] { examples });
                }
            }

            return Results.Json(answer);
        }

        /// <summary>Runs a program with <paramref name="input"/> on its standard input and returns its output.</summary>
        private static async Task<string> RunAsync(string program, string[] arguments, string input)
        {
            var start = new ProcessStartInfo(program, arguments)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardInputEncoding = new UTF8Encoding(false),
                StandardOutputEncoding = Encoding.UTF8,
            };
            using var process = Process.Start(start)!;
            var output = process.StandardOutput.ReadToEndAsync();
            await process.StandardInput.WriteAsync(input);
            process.StandardInput.Close();
            await process.WaitForExitAsync();
            return await output;
        }

        private static string? ThreeLetterCode(string code)
        {
            try
            {
                return CultureInfo.GetCultureInfo(code).ThreeLetterISOLanguageName;
            }
            catch (CultureNotFoundException)
            {
                return null;
            }
        }

        private static string TwoLetterCode(string threeLetterCode) =>
            CultureInfo.GetCultures(CultureTypes.NeutralCultures)
                .FirstOrDefault(c => c.ThreeLetterISOLanguageName == threeLetterCode)?.TwoLetterISOLanguageName ?? threeLetterCode;
    }
}
