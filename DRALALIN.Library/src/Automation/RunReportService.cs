/*
 * Writes a test run to disk as report files in one or more formats and masks secret-looking values
 * along the way. RunReportService picks a per-run folder, passes it to each requested writer found
 * by its format name, and can add a raw manifest of step outputs. Each writer returns a
 * ReportArtifact holding the file path and its byte size. The JSON, HTML and JUnit writers share
 * SecretRedactor, and the JSON writer also uses ReportProjection. The writers expect
 * OutputDirectory to exist already, and WriteAsync creates it before it calls them.
 */
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using DRALALIN.Engine;

namespace DRALALIN.Automation;

public sealed class RunReportService
{
    /// <summary>
    /// Keyed by each writer's Format and compared without case, so "JSON" and "json" find the same
    /// writer. ToDictionary throws if two writers report the same format.
    /// </summary>
    private readonly IReadOnlyDictionary<string, IRunReportWriter> _writers;

    public RunReportService()
    {
        var all = new IRunReportWriter[] { new JsonRunReportWriter(), new HtmlRunReportWriter(), new JunitRunReportWriter() };
        _writers = all.ToDictionary(x => x.Format, StringComparer.OrdinalIgnoreCase);
    }

    public async Task<IReadOnlyList<ReportArtifact>> WriteAsync(TestRunSnapshot run, ReportWriteOptions options, CancellationToken token)
    {
        // Avoids nesting the run id twice. With RunId "run-7", "out/run-7/" trims to "out/run-7",
        // its last segment matches, and it is used as is. "out" becomes "out/run-7".
        var runDirectory = Path.GetFileName(options.OutputDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)).Equals(run.RunId, StringComparison.OrdinalIgnoreCase)
            ? options.OutputDirectory
            : Path.Combine(options.OutputDirectory, run.RunId);
        Directory.CreateDirectory(runDirectory);
        // The writers get a copy of the options that points at the run folder, so each one only
        // combines its own file name with it.
        var normalized = options with { OutputDirectory = runDirectory };
        var artifacts = new List<ReportArtifact>();
        // Format names that differ only in case are written once. Names with no registered writer
        // are skipped without error, so the result can hold fewer artifacts than were requested.
        foreach (var format in options.Formats.Distinct(StringComparer.OrdinalIgnoreCase))
            if (_writers.TryGetValue(format, out var writer))
                artifacts.Add(await writer.WriteAsync(run, normalized, token));
        if (options.IncludeRaw)
        {
            var rawDirectory = Path.Combine(runDirectory, "raw");
            Directory.CreateDirectory(rawDirectory);
            var manifest = Path.Combine(rawDirectory, "manifest.json");
            // Only each step's output is redacted here; the serialized manifest as a whole is not
            // passed through SecretRedactor.
            await File.WriteAllTextAsync(manifest, JsonSerializer.Serialize(new { schemaVersion = 2, runId = run.RunId, scenarioId = run.ScenarioId, generatedAt = RuntimeClock.LocalNow, steps = run.Steps.Select(x => new { x.StepId, x.CorrelationId, output = SecretRedactor.Redact(x.OutputJson) }) }, new JsonSerializerOptions(DRALALINJson.Options) { WriteIndented = true }), token);
            // The size is read from disk after the write has finished.
            artifacts.Add(new ReportArtifact("raw-manifest", "raw", manifest, new FileInfo(manifest).Length));
        }
        return artifacts;
    }
}

internal sealed class JsonRunReportWriter : IRunReportWriter
{
    public string Format => "json";

    public async Task<ReportArtifact> WriteAsync(TestRunSnapshot run, ReportWriteOptions options, CancellationToken token)
    {
        var path = Path.Combine(options.OutputDirectory, "report.json");
        // The projection already redacts selected fields. Redacting the serialized text as well
        // also masks matching keys inside other fields, such as Metrics or the assertions.
        var json = JsonSerializer.Serialize(new { schemaVersion = 2, report = ReportProjection.Project(run) }, new JsonSerializerOptions(DRALALINJson.Options) { WriteIndented = true });
        await File.WriteAllTextAsync(path, SecretRedactor.Redact(json), Encoding.UTF8, token);
        return new ReportArtifact("report-json", Format, path, new FileInfo(path).Length);
    }
}

internal sealed class HtmlRunReportWriter : IRunReportWriter
{
    public string Format => "html";

    public async Task<ReportArtifact> WriteAsync(TestRunSnapshot run, ReportWriteOptions options, CancellationToken token)
    {
        var path = Path.Combine(options.OutputDirectory, "report.html");
        // Redaction runs before HTML encoding, so the patterns see raw text. Status is also used
        // as a CSS class, so "passed" picks up the .passed colour.
        var steps = string.Join(Environment.NewLine, run.Steps.Select(step => $"""<tr><td>{Encode(step.StepId)}</td><td>{Encode(step.Action)}</td><td><span class="status {Encode(step.Status)}">{Encode(step.Status)}</span></td><td>{step.ElapsedMs} ms</td><td>{Encode(SecretRedactor.Redact(step.Error))}</td></tr>"""));
        // The Selector column falls back to the assertion Type when Selector is null.
        var assertions = string.Join(Environment.NewLine, run.Steps.SelectMany(step => step.Assertions.Select(assertion => $"""<tr><td>{Encode(step.StepId)}</td><td>{Encode(assertion.Selector ?? assertion.Type)}</td><td>{Encode(SecretRedactor.Redact(Convert.ToString(assertion.Expected)))}</td><td>{Encode(SecretRedactor.Redact(Convert.ToString(assertion.Actual)))}</td><td>{Encode(assertion.Passed ? "PASS" : "FAIL")}</td></tr>""")));
        // In a $$ raw string, single braces stay literal for the CSS, and only {{...}} is
        // interpolated.
        var html = $$"""
<!doctype html><html lang="zh-CN"><head><meta charset="utf-8">
<title>DRALALIN - {{Encode(run.ScenarioName)}}</title>
<style>
body{font:13px "Segoe UI",sans-serif;color:#172033;background:#f5f7fb;margin:0;padding:28px}
main{max-width:1180px;margin:auto}.hero,.card{background:white;border:1px solid #dbe2ea;border-radius:8px;padding:20px;margin-bottom:16px}
h1{font-size:22px;margin:0 0 10px}h2{font-size:15px}table{width:100%;border-collapse:collapse}
th,td{text-align:left;border-bottom:1px solid #e8edf3;padding:9px}.metric{display:inline-block;margin-right:28px}
.status{font-weight:600}.passed{color:#07883b}.failed{color:#c62828}.cancelled{color:#a15c00}
code{font-family:"Cascadia Mono",monospace}
</style></head><body><main>
<section class="hero"><h1>{{Encode(run.ScenarioName)}}</h1>
<div class="metric">Run ID <code>{{Encode(run.RunId)}}</code></div>
<div class="metric">Status <strong>{{Encode(run.Status)}}</strong></div>
<div class="metric">Started {{Encode(run.StartedAt)}}</div>
<div class="metric">Duration {{Duration(run)}} ms</div></section>
<section class="card"><h2>步骤时间线</h2><table><thead><tr><th>Step</th><th>Action</th><th>Status</th><th>Elapsed</th><th>Error</th></tr></thead><tbody>{{steps}}</tbody></table></section>
<section class="card"><h2>断言结果</h2><table><thead><tr><th>Step</th><th>Selector</th><th>Expected</th><th>Actual</th><th>Result</th></tr></thead><tbody>{{assertions}}</tbody></table></section>
</main></body></html>
""";
        // A last redaction pass runs over the whole page, title and headings included.
        await File.WriteAllTextAsync(path, SecretRedactor.Redact(html), Encoding.UTF8, token);
        return new ReportArtifact("report-html", Format, path, new FileInfo(path).Length);
    }

    /// <summary>
    /// A null value becomes an empty string, so the result is never null.
    /// </summary>
    private static string Encode(object value) => WebUtility.HtmlEncode(Convert.ToString(value) ?? string.Empty);
    /// <summary>
    /// A run that has not finished is measured up to now. Started at 10:00:00 and finished at
    /// 10:00:02.5, this gives 2500.
    /// </summary>
    private static long Duration(TestRunSnapshot run) => (long)((run.FinishedAt ?? RuntimeClock.LocalNow) - run.StartedAt).TotalMilliseconds;
}

internal sealed class JunitRunReportWriter : IRunReportWriter
{
    public string Format => "junit";

    public async Task<ReportArtifact> WriteAsync(TestRunSnapshot run, ReportWriteOptions options, CancellationToken token)
    {
        var path = Path.Combine(options.OutputDirectory, "junit.xml");
        // Failures count both "failed" and "cleanup_failed". Time is in seconds with up to three
        // decimals in invariant culture, so 2.5 s becomes "2.5". The timestamp uses round-trip "O"
        // format.
        var suite = new XElement("testsuite", new XAttribute("name", run.ScenarioName), new XAttribute("tests", run.Steps.Count), new XAttribute("failures", run.Steps.Count(x => x.Status is "failed" or "cleanup_failed")), new XAttribute("time", ((run.FinishedAt ?? RuntimeClock.LocalNow) - run.StartedAt).TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture)), new XAttribute("timestamp", run.StartedAt.ToString("O")), new XElement("properties", new XElement("property", new XAttribute("name", "runId"), new XAttribute("value", run.RunId)), new XElement("property", new XAttribute("name", "schemaVersion"), new XAttribute("value", "2"))));
        foreach (var step in run.Steps)
        {
            // Names combine step id and action, such as "s1:click". An ElapsedMs of 1234 gives
            // time "1.234".
            var testCase = new XElement("testcase", new XAttribute("classname", run.ScenarioName), new XAttribute("name", $"{step.StepId}:{step.Action}"), new XAttribute("time", (step.ElapsedMs / 1000.0).ToString("0.###", CultureInfo.InvariantCulture)));
            // Redact returns null for a null error, so the message falls back to "Step failed".
            // The body joins the messages of that step's failed assertions, one per line.
            if (step.Status is "failed" or "cleanup_failed")
                testCase.Add(new XElement("failure", new XAttribute("message", SecretRedactor.Redact(step.Error) ?? "Step failed"), string.Join(Environment.NewLine, step.Assertions.Where(x => !x.Passed).Select(x => x.Message))));
            testCase.Add(new XElement("system-out", SecretRedactor.Redact(step.OutputJson)));
            suite.Add(testCase);
        }
        var document = new XDocument(new XElement("testsuites", suite));
        // The document is not redacted as a whole; each text value was redacted as it was added.
        await File.WriteAllTextAsync(path, document.ToString(), Encoding.UTF8, token);
        return new ReportArtifact("report-junit", Format, path, new FileInfo(path).Length);
    }
}

internal static class ReportProjection
{
    /// <summary>
    /// Variable values are redacted but their keys are kept. Step assertions are copied as they
    /// are.
    /// </summary>
    public static object Project(TestRunSnapshot run) => new
    {
        run.RunId,
        run.ScenarioId,
        run.ScenarioName,
        run.Status,
        run.StartedAt,
        run.FinishedAt,
        run.TotalSteps,
        run.PassedSteps,
        run.FailedSteps,
        Error = SecretRedactor.Redact(run.Error),
        Variables = run.Variables.ToDictionary(x => x.Key, x => SecretRedactor.Redact(x.Value)),
        run.Metrics,
        Steps = run.Steps.Select(step => new { step.Id, step.StepId, step.CorrelationId, step.Action, step.Status, step.StartedAt, step.FinishedAt, step.ElapsedMs, Output = SecretRedactor.Redact(step.OutputJson), Error = SecretRedactor.Redact(step.Error), step.Assertions })
    };
}

internal static class SecretRedactor
{
    /// <summary>
    /// Masks string values of quoted JSON keys that contain one of the words, whatever their case,
    /// and keeps the quotes: "dbPassword": "abc" becomes "dbPassword": "***". Numbers and other
    /// values that are not strings are left alone. Input that runs past the 200 ms timeout throws
    /// RegexMatchTimeoutException.
    /// </summary>
    private static readonly Regex JsonSecrets = new("(?i)(\"[^\"]*(?:password|passwd|authCode|secretRef|token|credential|operatorCode)[^\"]*\"\\s*:\\s*\")([^\"]*)(\")", RegexOptions.Compiled, TimeSpan.FromMilliseconds(200));
    /// <summary>
    /// Masks key=value or key: value pairs, with the value ending at whitespace, a comma, a
    /// semicolon, a double quote, a '&lt;' or a backslash; a quote that opens the value is masked
    /// with it: "apiToken=xyz;" becomes "apiToken=***;".
    /// </summary>
    private static readonly Regex KeyValueSecrets = new("(?i)\\b([A-Za-z0-9_.-]*(?:password|passwd|authCode|secretRef|token|credential|operatorCode)[A-Za-z0-9_.-]*)(\\s*[=:]\\s*)((?:\\\\?\")?[^\\s,;\"<\\\\]+)", RegexOptions.Compiled, TimeSpan.FromMilliseconds(200));

    /// <summary>
    /// Null passes through as null. In a JSON pair, the quote that closes the key stops the second
    /// pattern from matching, so such pairs are masked by the first pass only, while unquoted forms
    /// like token=abc are masked by the second.
    /// </summary>
    public static string? Redact(string? value)
    {
        if (value is null)
            return null;
        var result = JsonSecrets.Replace(value, "$1***$3");
        return KeyValueSecrets.Replace(result, "$1$2***");
    }
}
