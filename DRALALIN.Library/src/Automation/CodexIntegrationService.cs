using DRALALIN.Engine;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace DRALALIN.Automation;

/// <summary>
/// 真正的模型会话交给已登录的 Codex CLI；DRALALIN 负责查找 CLI、注册本地 MCP 工具集并维护 App Server 会话。
/// </summary>
public sealed class CodexIntegrationService : IAsyncDisposable
{
    private const int ProbeTimeoutMs = 5000;
    private readonly SemaphoreSlim _operationGate = new(1, 1);
    private readonly string _settingsPath = Path.Combine(AppPaths.DataDirectory, "codex-integration.json");
    private CodexIntegrationSettings _settings;
    private CodexAppServerClient? _appServer;

    public CodexIntegrationService()
    {
        _settings = LoadSettings();
    }

    public async Task<CodexIntegrationStatus> GetStatusAsync(CancellationToken token)
    {
        await _operationGate.WaitAsync(token);
        try { return await GetStatusCoreAsync(startAppServer: true, token); }
        finally { _operationGate.Release(); }
    }

    public async Task<CodexIntegrationStatus> ConfigureExecutableAsync(string executable, CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(executable) || !File.Exists(executable))
        {
            throw new EngineException("CODEX_PATH_INVALID", "选择的 Codex CLI 文件不存在");
        }
        await _operationGate.WaitAsync(token);
        try
        {
            var version = await RunProcessAsync(executable, ["--version"], ProbeTimeoutMs, token);
            if (version.ExitCode != 0)
            {
                throw new EngineException("CODEX_CLI_UNREACHABLE", "选择的文件无法作为 Codex CLI 启动：" + version.Error);
            }
            _settings.ExecutablePath = executable;
            await SaveSettingsAsync(token);
            await StopAppServerAsync();
            return await GetStatusCoreAsync(startAppServer: true, token);
        }
        finally { _operationGate.Release(); }
    }

    public async Task<CodexIntegrationStatus> InstallIntegrationAsync(CancellationToken token)
    {
        await _operationGate.WaitAsync(token);
        try
        {
            var status = await GetStatusCoreAsync(startAppServer: false, token);
            if (!status.CliReachable || string.IsNullOrWhiteSpace(status.Executable))
            {
                throw new EngineException("CODEX_CLI_UNREACHABLE", "未找到可启动的 Codex CLI，请选择 codex.exe 后重试");
            }
            if (!status.LoggedIn)
            {
                throw new EngineException("CODEX_NOT_AUTHENTICATED", "Codex 尚未登录，请先在 Codex 桌面端或 CLI 中完成登录");
            }
            if (!File.Exists(status.McpExecutable))
            {
                throw new EngineException("MCP_NOT_PUBLISHED", "未找到 DRALALIN MCP Server：" + status.McpExecutable);
            }
            if (status.McpRegistered && !status.McpPathCurrent)
            {
                var remove = await RunProcessAsync(status.Executable!, ["mcp", "remove", "dralalin"], ProbeTimeoutMs, token);
                if (remove.ExitCode != 0)
                {
                    throw new EngineException("CODEX_MCP_REMOVE_FAILED", "无法更新旧的 DRALALIN MCP 配置：" + remove.Error);
                }
            }
            if (!status.McpPathCurrent)
            {
                var add = await RunProcessAsync(status.Executable!, ["mcp", "add", "dralalin", "--", status.McpExecutable], 15000, token);
                if (add.ExitCode != 0)
                {
                    throw new EngineException("CODEX_MCP_INSTALL_FAILED", "DRALALIN MCP 注册失败：" + add.Error);
                }
            }
            await StopAppServerAsync();
            return await GetStatusCoreAsync(startAppServer: true, token);
        }
        finally { _operationGate.Release(); }
    }

    public async Task<object> AskAsync(string prompt, CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(prompt)) throw new EngineException("CODEX_PROMPT_REQUIRED", "请输入要交给 Codex 的测试任务");
        await _operationGate.WaitAsync(token);
        try
        {
            var status = await GetStatusCoreAsync(startAppServer: true, token);
            if (!status.Available || _appServer is null)
            {
                throw new EngineException(status.Code, status.Message);
            }
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(TimeSpan.FromMinutes(5));
            var prefix = "请作为 DRALALIN 协议自动化测试助手分析下面的任务。优先给出可执行的测试步骤、断言和失败定位；需要操作 DRALALIN 时使用已配置的 dralalin MCP 工具，并遵守 DRALALIN 的安全审批与限流策略。\n\n";
            var response = await _appServer.AskAsync(prefix + prompt, timeout.Token);
            return new { response = response.Response, threadId = _appServer.ThreadId, transport = "app-server-stdio", scope = (string?)null };
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            await StopAppServerAsync();
            throw new EngineException("CODEX_TIMEOUT", "Codex 分析超时，请缩短任务内容后重试", retryable: true);
        }
        finally { _operationGate.Release(); }
    }

    private async Task<CodexIntegrationStatus> GetStatusCoreAsync(bool startAppServer, CancellationToken token)
    {
        var mcpExecutable = FindMcpExecutable();
        var executable = FindCodexExecutable();
        if (executable is null)
        {
            return Status(DetectCodexDesktop(), "CODEX_CLI_NOT_FOUND", "未找到可用的 Codex CLI，请选择 codex.exe", mcpExecutable);
        }
        var version = await RunProcessAsync(executable, ["--version"], ProbeTimeoutMs, token);
        if (version.ExitCode != 0)
        {
            return Status(installed: true, "CODEX_CLI_UNREACHABLE", "已检测到 Codex，但 CLI 无法启动；可重新选择用户目录中的 codex.exe", mcpExecutable, executable: executable);
        }
        var versionText = FirstNonEmptyLine(version.Output);
        var login = await RunProcessAsync(executable, ["login", "status"], ProbeTimeoutMs, token);
        var loginText = Combine(login);
        var loggedIn = login.ExitCode == 0 && loginText.Contains("Logged in", StringComparison.OrdinalIgnoreCase);
        if (!loggedIn)
        {
            return Status(installed: true, "CODEX_NOT_AUTHENTICATED", "Codex CLI 可用，但尚未登录；请先在 Codex 中完成登录", mcpExecutable, cliReachable: true, loggedIn: false, mcpRegistered: false, executable: executable, version: versionText);
        }
        var get = await RunProcessAsync(executable, ["mcp", "get", "dralalin"], ProbeTimeoutMs, token);
        var registered = get.ExitCode == 0;
        var text = Combine(get);
        var pathCurrent = registered && text.Contains(mcpExecutable, StringComparison.OrdinalIgnoreCase);
        if (!pathCurrent)
        {
            return Status(installed: true,
                          registered ? "CODEX_MCP_OUTDATED" : "CODEX_MCP_NOT_REGISTERED",
                          registered ? "DRALALIN MCP 路径已过期，请点击“一键配置”更新" : "Codex 已登录，需要一键注册 DRALALIN MCP",
                          mcpExecutable,
                          cliReachable: true,
                          loggedIn: true,
                          mcpRegistered: registered,
                          executable: executable,
                          version: versionText);
        }
        var appServerHealthy = _appServer?.IsRunning == true;
        string? appServerError = null;
        if (startAppServer && !appServerHealthy)
        {
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                timeout.CancelAfter(TimeSpan.FromSeconds(20));
                await StartAppServerAsync(executable, timeout.Token);
                appServerHealthy = _appServer?.IsRunning == true;
            }
            catch (Exception ex)
            {
                appServerError = ex.Message;
                AppDiagnostics.Write("CodexAppServer", ex);
                await StopAppServerAsync();
            }
        }
        return new CodexIntegrationStatus(
            Available: appServerHealthy,
            Installed: true,
            CliReachable: true,
            LoggedIn: true,
            McpRegistered: true,
            McpPathCurrent: true,
            AppServerHealthy: appServerHealthy,
            Code: appServerHealthy ? "READY" : "CODEX_APP_SERVER_UNAVAILABLE",
            Message: appServerHealthy ? "Codex App Server 已连接，DRALALIN MCP 已就绪" : "Codex 配置正常，但 App Server 启动失败：" + (appServerError ?? "未知错误"),
            Mode: "app-server-stdio",
            Executable: executable,
            Version: versionText,
            McpExecutable: mcpExecutable);
    }

    private async Task StartAppServerAsync(string executable, CancellationToken token)
    {
        if (_appServer?.IsRunning == true) return;
        await StopAppServerAsync();
        Directory.CreateDirectory(AppPaths.DataDirectory);
        _appServer = await CodexAppServerClient.StartAsync(executable, AppPaths.DataDirectory, _settings.ThreadId, token);
        if (!string.Equals(_settings.ThreadId, _appServer.ThreadId, StringComparison.Ordinal))
        {
            _settings.ThreadId = _appServer.ThreadId;
            await SaveSettingsAsync(token);
        }
    }

    private async Task StopAppServerAsync()
    {
        if (_appServer is null) return;
        await _appServer.DisposeAsync();
        _appServer = null;
    }

    private string? FindCodexExecutable()
    {
        foreach (var candidate in EnumerateCodexCandidates())
        {
            try { if (File.Exists(candidate)) return Path.GetFullPath(candidate); }
            catch { /* 非法路径只跳过 */ }
        }
        return null;
    }

    private IEnumerable<string> EnumerateCodexCandidates()
    {
        if (!string.IsNullOrWhiteSpace(_settings.ExecutablePath)) yield return _settings.ExecutablePath!;
        var environment = DRALALINEnvironment.Get("SOLDEBEX_DRALALIN_CODEX_PATH");
        if (!string.IsNullOrWhiteSpace(environment)) yield return environment!;
        foreach (var process in Process.GetProcessesByName("codex"))
        {
            string? path = null;
            try { path = process.MainModule?.FileName; } catch { }
            finally { process.Dispose(); }
            if (!string.IsNullOrWhiteSpace(path) && path.StartsWith(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OpenAI", "Codex"),
                StringComparison.OrdinalIgnoreCase)) yield return path;
        }
        var desktopBin = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OpenAI", "Codex", "bin");
        if (Directory.Exists(desktopBin))
        {
            IEnumerable<FileInfo> desktopCandidates;
            try
            {
                desktopCandidates = new DirectoryInfo(desktopBin)
                    .EnumerateFiles("codex.exe", SearchOption.AllDirectories)
                    .OrderByDescending(file => file.LastWriteTimeUtc)
                    .ToList();
            }
            catch { desktopCandidates = []; }
            foreach (var file in desktopCandidates) yield return file.FullName;
        }
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        yield return Path.Combine(appData, "npm", "codex.cmd");
        yield return Path.Combine(appData, "npm", "codex.exe");
        var pathValue = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        foreach (var raw in pathValue.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var clean = raw.Trim().Trim('"');
            yield return Path.Combine(clean, "codex.exe");
            yield return Path.Combine(clean, "codex.cmd");
        }
    }

    private static bool DetectCodexDesktop()
    {
        try
        {
            var processes = Process.GetProcessesByName("Codex");
            var running = processes.Length > 0;
            foreach (var process in processes) process.Dispose();
            if (running) return true;
            var packageRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OpenAI", "Codex");
            return Directory.Exists(packageRoot);
        }
        catch { return false; }
    }

    private static string FindMcpExecutable() => Path.Combine(AppContext.BaseDirectory, "DRALALIN.McpServer.exe");

    private static CodexIntegrationStatus Status(bool installed, string code, string message, string mcpExecutable, bool cliReachable = false, bool loggedIn = false, bool mcpRegistered = false, string? executable = null, string? version = null) => new(
        Available: false,
        Installed: installed,
        CliReachable: cliReachable,
        LoggedIn: loggedIn,
        McpRegistered: mcpRegistered,
        McpPathCurrent: false,
        AppServerHealthy: false,
        Code: code,
        Message: message,
        Mode: "offline",
        Executable: executable,
        Version: version,
        McpExecutable: mcpExecutable);

    private CodexIntegrationSettings LoadSettings()
    {
        try
        {
            if (File.Exists(_settingsPath))
            {
                return JsonSerializer.Deserialize<CodexIntegrationSettings>(File.ReadAllText(_settingsPath), DRALALINJson.Options) ?? new CodexIntegrationSettings();
            }
        }
        catch (Exception ex)
        {
            AppDiagnostics.Write("CodexSettingsLoad", ex);
        }
        return new CodexIntegrationSettings();
    }

    private async Task SaveSettingsAsync(CancellationToken token)
    {
        Directory.CreateDirectory(AppPaths.DataDirectory);
        var options = new JsonSerializerOptions(DRALALINJson.Options) { WriteIndented = true };
        var json = JsonSerializer.Serialize(_settings, options);
        await File.WriteAllTextAsync(_settingsPath, json, Encoding.UTF8, token);
    }

    private sealed class CodexIntegrationSettings
    {
        public string? ExecutablePath { get; set; }
        public string? ThreadId { get; set; }
    }

    private sealed record ProcessResult(int ExitCode, string Output, string Error);

    private static async Task<ProcessResult> RunProcessAsync(string executable, IReadOnlyList<string> arguments, int timeoutMs, CancellationToken token)
    {
        try
        {
            var startInfo = CreateStartInfo(executable, arguments);
            using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("无法启动进程");
            var stdoutTask = process.StandardOutput.ReadToEndAsync(token);
            var stderrTask = process.StandardError.ReadToEndAsync(token);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(timeoutMs);
            try { await process.WaitForExitAsync(timeout.Token); }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                TryKill(process);
                var partialOut = await stdoutTask;
                var partialError = await stderrTask;
                return new ProcessResult(-1, partialOut, partialError);
            }
            var stdout = await stdoutTask;
            var stderr = await stderrTask;
            return new ProcessResult(process.ExitCode, stdout, stderr);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new ProcessResult(-1, string.Empty, ex.Message);
        }
    }

    private static ProcessStartInfo CreateStartInfo(string executable, IReadOnlyList<string> arguments)
    {
        var isCommand = executable.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase) ||
                        executable.EndsWith(".bat", StringComparison.OrdinalIgnoreCase);
        ProcessStartInfo startInfo;
        if (isCommand)
        {
            startInfo = new ProcessStartInfo(Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe");
            startInfo.Arguments = "/d /s /c \"" + QuoteCommandArgument(executable) + " " + string.Join(" ", arguments.Select(QuoteCommandArgument)) + "\"";
        }
        else
        {
            startInfo = new ProcessStartInfo(executable);
            foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
        }
        startInfo.WorkingDirectory = AppPaths.DataDirectory;
        startInfo.RedirectStandardInput = true;
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;
        return startInfo;
    }

    private static string QuoteCommandArgument(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";

    private static string Combine(ProcessResult result) => string.Join(
        Environment.NewLine,
        new[] { result.Output, result.Error }.Where(value => !string.IsNullOrWhiteSpace(value)));

    private static string? FirstNonEmptyLine(string value) => value
        .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
        .FirstOrDefault()?.Trim();

    private static void TryKill(Process process)
    {
        try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
        catch { /* 探测进程可能已退出 */ }
    }

    private sealed record AppServerAnswer(string Response);

    private sealed class CodexAppServerClient : IAsyncDisposable
    {
        private readonly Process _process;
        private readonly StreamWriter _input;
        private readonly StreamReader _output;
        private readonly StreamReader _error;
        private readonly SemaphoreSlim _writeGate = new(1, 1);
        private readonly ConcurrentDictionary<long, TaskCompletionSource<JsonElement>> _pending = new();
        private readonly CancellationTokenSource _lifetime = new();
        private readonly Task _readerTask;
        private readonly Task _errorTask;
        private long _nextId;
        private string? _lastError;
        private TurnContext? _activeTurn;

        private CodexAppServerClient(Process process)
        {
            _process = process;
            _input = process.StandardInput;
            _output = process.StandardOutput;
            _error = process.StandardError;
            _readerTask = Task.Run(() => ReadLoopAsync(_lifetime.Token));
            _errorTask = Task.Run(() => ReadErrorsAsync(_lifetime.Token));
        }

        public string ThreadId { get; private set; } = string.Empty;
        public bool IsRunning
        {
            get
            {
                try { return !_process.HasExited; }
                catch { return false; }
            }
        }

        public static async Task<CodexAppServerClient> StartAsync(string executable, string workingDirectory, string? preferredThreadId, CancellationToken token)
        {
            var startInfo = CreateStartInfo(executable, ["app-server", "--stdio"]);
            startInfo.WorkingDirectory = workingDirectory;
            var process = Process.Start(startInfo) ?? throw new EngineException("CODEX_APP_SERVER_START_FAILED", "无法启动 Codex App Server");
            var client = new CodexAppServerClient(process);
            try
            {
                await client.RequestAsync("initialize", new
                {
                    clientInfo = new { name = "dralalin", title = "DRALALIN", version = DRALALINVersion.ProductVersion },
                    capabilities = (object?)null
                }, token);
                await client.NotifyAsync("initialized", new { }, token);
                var account = await client.RequestAsync("account/read", new { refreshToken = false }, token);
                if (!account.TryGetProperty("account", out var accountValue) || accountValue.ValueKind == JsonValueKind.Null)
                {
                    throw new EngineException("CODEX_NOT_AUTHENTICATED", "Codex App Server 未检测到登录账号");
                }
                if (!string.IsNullOrWhiteSpace(preferredThreadId))
                {
                    try
                    {
                        var resumed = await client.RequestAsync("thread/resume", new
                        {
                            threadId = preferredThreadId,
                            cwd = workingDirectory,
                            approvalPolicy = "never",
                            sandbox = "read-only"
                        }, token);
                        client.ThreadId = resumed.GetProperty("thread").GetProperty("id").GetString() ?? preferredThreadId;
                    }
                    catch (EngineException) { client.ThreadId = string.Empty; /* 旧线程不可用时继续创建新线程 */ }
                }
                if (string.IsNullOrWhiteSpace(client.ThreadId))
                {
                    const string instructions = "You are the embedded DRALALIN protocol test assistant. Analyze scenarios deterministically, prefer the dralalin MCP tools, do not edit files, and never bypass DRALALIN safety policies.";
                    var started = await client.RequestAsync("thread/start", new
                    {
                        cwd = workingDirectory,
                        approvalPolicy = "never",
                        sandbox = "read-only",
                        ephemeral = false,
                        developerInstructions = instructions
                    }, token);
                    client.ThreadId = started.GetProperty("thread").GetProperty("id").GetString() ?? throw new EngineException("CODEX_THREAD_START_FAILED", "Codex 未返回有效线程");
                }
                return client;
            }
            catch
            {
                await client.DisposeAsync();
                throw;
            }
        }

        public async Task<AppServerAnswer> AskAsync(string prompt, CancellationToken token)
        {
            if (_activeTurn is not null)
            {
                throw new EngineException("CODEX_BUSY", "Codex 正在处理上一项任务，请稍候");
            }
            var turn = new TurnContext(ThreadId);
            _activeTurn = turn;
            try
            {
                var started = await RequestAsync("turn/start", new
                {
                    threadId = ThreadId,
                    input = new[] { new { type = "text", text = prompt, text_elements = Array.Empty<object>() } },
                    approvalPolicy = "never"
                }, token);
                turn.TurnId = started.GetProperty("turn").GetProperty("id").GetString();
                var completed = await turn.Completed.Task.WaitAsync(token);
                var completedTurn = completed.TryGetProperty("turn", out var completedTurnValue) ? completedTurnValue : default;
                var status = completedTurn.ValueKind == JsonValueKind.Object && completedTurn.TryGetProperty("status", out var statusValue)
                    ? statusValue.GetString()
                    : null;
                if (!string.Equals(status, "completed", StringComparison.OrdinalIgnoreCase))
                {
                    var error = completedTurn.ValueKind == JsonValueKind.Object && completedTurn.TryGetProperty("error", out var errorValue) && errorValue.ValueKind != JsonValueKind.Null
                        ? errorValue.ToString()
                        : _lastError;
                    throw new EngineException("CODEX_TURN_FAILED", "Codex 分析未完成（" + (status ?? "unknown") + "）：" + (error ?? "未知错误"), retryable: true);
                }
                var response = turn.Output.ToString().Trim();
                if (string.IsNullOrWhiteSpace(response))
                {
                    response = ExtractAgentMessage(completed) ?? "Codex 已完成分析，但没有返回文本内容";
                }
                return new AppServerAnswer(response);
            }
            finally { _activeTurn = null; }
        }

        private async Task<JsonElement> RequestAsync(string method, object parameters, CancellationToken token)
        {
            var id = Interlocked.Increment(ref _nextId);
            var completion = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pending[id] = completion;
            try
            {
                await WriteAsync(new { id, method, @params = parameters }, token);
                return await completion.Task.WaitAsync(token);
            }
            finally { _pending.TryRemove(id, out _); }
        }

        private Task NotifyAsync(string method, object parameters, CancellationToken token) => WriteAsync(new { method, @params = parameters }, token);

        private async Task WriteAsync(object message, CancellationToken token)
        {
            var json = JsonSerializer.Serialize(message, DRALALINJson.Options);
            await _writeGate.WaitAsync(token);
            try
            {
                await _input.WriteLineAsync(json.AsMemory(), token);
                await _input.FlushAsync(token);
            }
            finally { _writeGate.Release(); }
        }

        private async Task ReadLoopAsync(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    var line = await _output.ReadLineAsync(token);
                    if (line is null) break;
                    using var document = JsonDocument.Parse(line);
                    var root = document.RootElement;
                    if (root.TryGetProperty("id", out var idValue) && root.TryGetProperty("method", out var methodValue))
                    {
                        await DeclineServerRequestAsync(idValue.Clone(), methodValue.GetString() ?? string.Empty, token);
                        continue;
                    }
                    if (root.TryGetProperty("id", out idValue) && idValue.ValueKind == JsonValueKind.Number &&
                        _pending.TryGetValue(idValue.GetInt64(), out var completion))
                    {
                        if (root.TryGetProperty("error", out var errorValue))
                        {
                            var message = errorValue.TryGetProperty("message", out var messageValue) ? messageValue.GetString() : errorValue.ToString();
                            completion.TrySetException(new EngineException("CODEX_APP_SERVER_ERROR", message ?? "Codex App Server 请求失败"));
                        }
                        else completion.TrySetResult(root.TryGetProperty("result", out var result) ? result.Clone() : JsonSerializer.SerializeToElement(new { }));
                        continue;
                    }
                    if (!root.TryGetProperty("method", out var notificationMethod) || !root.TryGetProperty("params", out var parameters)) continue;
                    var method = notificationMethod.GetString();
                    var turn = _activeTurn;
                    if (turn is null) continue;
                    if (method == "item/agentMessage/delta" &&
                        parameters.TryGetProperty("threadId", out var delta) && string.Equals(delta.GetString(), turn.ThreadId, StringComparison.Ordinal) &&
                        parameters.TryGetProperty("delta", out var text))
                    {
                        turn.Output.Append(text.GetString());
                        continue;
                    }
                    if (method == "turn/completed" &&
                        parameters.TryGetProperty("threadId", out var completedThreadId) && string.Equals(completedThreadId.GetString(), turn.ThreadId, StringComparison.Ordinal))
                    {
                        turn.Completed.TrySetResult(parameters.Clone());
                        continue;
                    }
                    if (method == "error") _lastError = parameters.ToString();
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception ex)
            {
                _lastError = ex.Message;
                AppDiagnostics.Write("CodexAppServerRead", ex);
            }
            finally
            {
                var failure = new EngineException("CODEX_APP_SERVER_STOPPED", "Codex App Server 已停止：" + (_lastError ?? "进程已退出"), retryable: true);
                foreach (var pending in _pending.Values) pending.TrySetException(failure);
                _activeTurn?.Completed.TrySetException(failure);
            }
        }

        private async Task DeclineServerRequestAsync(JsonElement id, string method, CancellationToken token)
        {
            object result = method switch
            {
                "item/commandExecution/requestApproval" => new { decision = "decline" },
                "item/fileChange/requestApproval" => new { decision = "decline" },
                "item/permissions/requestApproval" => new { decision = "decline" },
                "execCommandApproval" => new { decision = "deny" },
                "applyPatchApproval" => new { decision = "deny" },
                _ => new { }
            };
            await WriteAsync(new { id, result }, token);
        }

        private async Task ReadErrorsAsync(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    var line = await _error.ReadLineAsync(token);
                    if (line is null) break;
                    _lastError = line;
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        }

        private static string? ExtractAgentMessage(JsonElement value)
        {
            if (value.ValueKind == JsonValueKind.Object)
            {
                if (value.TryGetProperty("type", out var type) && string.Equals(type.GetString(), "agentMessage", StringComparison.OrdinalIgnoreCase) &&
                    value.TryGetProperty("text", out var text)) return text.GetString();
                foreach (var property in value.EnumerateObject())
                {
                    var nested = ExtractAgentMessage(property.Value);
                    if (!string.IsNullOrWhiteSpace(nested)) return nested;
                }
            }
            else if (value.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in value.EnumerateArray())
                {
                    var nested = ExtractAgentMessage(item);
                    if (!string.IsNullOrWhiteSpace(nested)) return nested;
                }
            }
            return null;
        }

        public async ValueTask DisposeAsync()
        {
            _lifetime.Cancel();
            try { _input.Close(); } catch { }
            TryKill(_process);
            try { await Task.WhenAll(_readerTask, _errorTask); } catch { }
            _process.Dispose();
            _writeGate.Dispose();
            _lifetime.Dispose();
        }

        private sealed class TurnContext
        {
            public TurnContext(string threadId)
            {
                ThreadId = threadId;
                Output = new StringBuilder();
                Completed = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
            }
            public string ThreadId { get; }
            public string? TurnId { get; set; }
            public StringBuilder Output { get; }
            public TaskCompletionSource<JsonElement> Completed { get; }
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _operationGate.WaitAsync();
        try { await StopAppServerAsync(); }
        finally
        {
            _operationGate.Release();
            _operationGate.Dispose();
        }
    }
}
