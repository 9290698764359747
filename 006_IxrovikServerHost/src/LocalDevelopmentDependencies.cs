/*
 * Brings up local support services at host startup by running PowerShell scripts as child
 * processes, one at a time. Ensure combines environment switches read by IsEnabled with the
 * configuration plan from PlanOf. It then runs the database scripts, the Vite dev-server script
 * and an optional rendering-host script, in that order. Each run blocks until its script exits.
 */
using System.Diagnostics;
using Microsoft.Extensions.Configuration;
namespace Ixrovik.Server.Host;
/// <summary>
/// Runs local supporting services at startup only when IXROVIK_AUTO_START_LOCAL_DEPENDENCIES is
/// set to a true-ish value; any failing script throws and stops startup.
/// </summary>
internal static class LocalDevelopmentDependencies
{
    internal sealed record LocalDevelopmentPlan(bool ItemStores, LocalRenderingHost? RenderingHost);
    internal sealed record LocalRenderingHost(string Script,string? ConfigurationFile,string? AutoStartVariable);
    private const string AutoStartVariable="IXROVIK_AUTO_START_LOCAL_DEPENDENCIES";
    private const string AlreadyEnsuredVariable="IXROVIK_LOCAL_DEPENDENCIES_ALREADY_ENSURED";
    internal const string Section="Ixrovik:LocalDevelopment";
    public static void Ensure(IConfiguration configuration)
    {
        // The auto-start switch defaults to off, and the already-ensured switch, when set to
        // anything not false-like, suppresses the whole run.
        if (!IsEnabled(AutoStartVariable,false)||IsEnabled(AlreadyEnsuredVariable,false)) return;
        string? powerShell=PowerShellExecutable();
        // This branch is only reachable off Windows, since PowerShellExecutable never returns null
        // there; startup then continues with no dependencies started.
        if (powerShell is null)
        {
            Console.WriteLine("[Local dependencies] Automatic startup needs PowerShell 7 (pwsh) on this system; skipped.");
            return;
        }
        string repositoryRoot=RepositoryRoot.Find();
        string scriptDirectory=Path.Combine(repositoryRoot,"scripts");
        var plan=PlanOf(configuration);
        // With ItemStores off, only the local SQL and Ixrovik database scripts run; otherwise the
        // runtime's master and web databases are also brought up before Ixrovik.
        if (IsEnabled("IXROVIK_AUTO_START_SQL",true)&&!plan.ItemStores)
        {
            RunPowerShellScript(powerShell,repositoryRoot,Path.Combine(scriptDirectory,"ensure-local-sql.ps1"));
            RunPowerShellScript(powerShell,repositoryRoot,Path.Combine(scriptDirectory,"ensure-ixrovik-database.ps1"));
        }
        else if (IsEnabled("IXROVIK_AUTO_START_SQL",true))
        {
            string? runtimeRoot=Environment.GetEnvironmentVariable("IXROVIK_ALPACA_RUNTIME_ROOT");
            // Without an explicit runtime root, a sibling of the repository is used: a root of
            // /work/ixrovik gives /work/Alpaca.Runtime. A repository root with no parent throws
            // instead.
            if (string.IsNullOrWhiteSpace(runtimeRoot)){var parent=Directory.GetParent(repositoryRoot)?.FullName;if(parent is null)throw new InvalidOperationException("Could not resolve the Runtime workspace parent.");runtimeRoot=Path.Combine(parent,"Alpaca.Runtime");}
            RunPowerShellScript(powerShell,repositoryRoot,Path.Combine(runtimeRoot,"scripts","ensure-sql-container.ps1"),"-SourceDbDirectory",Path.Combine(runtimeRoot,"db"),"-DatabaseName","alpaca.runtime.master");
            RunPowerShellScript(powerShell,repositoryRoot,Path.Combine(runtimeRoot,"scripts","ensure-sql-container.ps1"),"-SourceDbDirectory",Path.Combine(runtimeRoot,"db"),"-DatabaseName","alpaca.runtime.web");
            RunPowerShellScript(powerShell,repositoryRoot,Path.Combine(scriptDirectory,"ensure-ixrovik-database.ps1"),"-DatabaseName","Ixrovik");
        }
        // The SQL and Vite switches default to on, so they only need setting to skip a step.
        if (IsEnabled("IXROVIK_AUTO_START_VITE",true))
            RunPowerShellScript(powerShell,repositoryRoot,Path.Combine(scriptDirectory,"ensure-ixrovik-vite-dev-server.ps1"));
        // A configured rendering host runs unless its optional switch is named and false-like. Its
        // configuration file, if any, is passed after -ConfigurationFile as a path under the
        // repository root.
        if (plan.RenderingHost is {} renderingHost&&(renderingHost.AutoStartVariable is null||IsEnabled(renderingHost.AutoStartVariable,true)))
            RunPowerShellScript(powerShell,repositoryRoot,Path.Combine(repositoryRoot,renderingHost.Script),
                renderingHost.ConfigurationFile is null?[]:["-ConfigurationFile",Path.Combine(repositoryRoot,renderingHost.ConfigurationFile)]);
    }
    internal static LocalDevelopmentPlan PlanOf(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        var section=configuration.GetSection(Section);
        // Missing or unparsable values such as 'no' give true; only a value that parses as false,
        // in any letter case, turns item stores off.
        bool itemStores=!bool.TryParse(section["ItemStores"],out bool value)||value;
        var rendering=section.GetSection("RenderingHost");
        // A blank Script means no rendering host at all, while blank ConfigurationFile or
        // AutoStartVariable values just become null.
        return new LocalDevelopmentPlan(itemStores,string.IsNullOrWhiteSpace(rendering["Script"])?null:new(RepositoryPath(rendering["Script"]!),string.IsNullOrWhiteSpace(rendering["ConfigurationFile"])?null:RepositoryPath(rendering["ConfigurationFile"]!),string.IsNullOrWhiteSpace(rendering["AutoStartVariable"])?null:rendering["AutoStartVariable"]!));
    }
    /// <summary>
    /// Rejoins slash-separated configuration paths with the platform separator; dropping empty
    /// entries turns '/scripts//run.ps1' into the relative scripts/run.ps1 form.
    /// </summary>
    private static string RepositoryPath(string path)=>Path.Combine(path.Split('/',StringSplitOptions.RemoveEmptyEntries));
    private static string? PowerShellExecutable()
    {
        // On Windows the Windows PowerShell name is returned without checking that it exists;
        // elsewhere the first non-empty PATH directory containing pwsh wins.
        if (OperatingSystem.IsWindows()) return "powershell.exe";
        foreach (string directory in (Environment.GetEnvironmentVariable("PATH")??"").Split(Path.PathSeparator))
            if (directory.Length>0&&File.Exists(Path.Combine(directory,"pwsh"))) return Path.Combine(directory,"pwsh");
        return null;
    }
    private static bool IsEnabled(string variableName,bool defaultValue)
    {
        string? value=Environment.GetEnvironmentVariable(variableName);
        if (string.IsNullOrWhiteSpace(value)) return defaultValue;
        // Only false, 0, no and off, in any letter case, disable a switch; any other non-blank
        // value, such as yes or 2, enables it.
        return !string.Equals(value,"false",StringComparison.OrdinalIgnoreCase)
            &&!string.Equals(value,"0",StringComparison.OrdinalIgnoreCase)
            &&!string.Equals(value,"no",StringComparison.OrdinalIgnoreCase)
            &&!string.Equals(value,"off",StringComparison.OrdinalIgnoreCase);
    }
    private static void RunPowerShellScript(string powerShell,string workingDirectory,string scriptPath,params string[] arguments)
    {
        if (!File.Exists(scriptPath))
            throw new FileNotFoundException("Local dependency startup script was not found: "+scriptPath,scriptPath);
        using var process=new Process{StartInfo=new ProcessStartInfo{
            FileName=powerShell,
            WorkingDirectory=workingDirectory,
            UseShellExecute=false,
            CreateNoWindow=true,
            RedirectStandardOutput=true,
            RedirectStandardError=true
        }};
        // ArgumentList quotes each entry separately, anything after the script path is handed to
        // the script, and the execution-policy bypass applies to this process only.
        process.StartInfo.ArgumentList.Add("-NoProfile");
        process.StartInfo.ArgumentList.Add("-ExecutionPolicy");
        process.StartInfo.ArgumentList.Add("Bypass");
        process.StartInfo.ArgumentList.Add("-File");
        process.StartInfo.ArgumentList.Add(scriptPath);
        foreach (string argument in arguments)
            process.StartInfo.ArgumentList.Add(argument);
        var output=new System.Text.StringBuilder();
        var error=new System.Text.StringBuilder();
        // Each line is echoed live and also buffered for the failure message; a null line marks
        // end of stream, and the lock covers handler calls from other threads.
        process.OutputDataReceived+=(_,eventArgs)=>{if(eventArgs.Data is null)return;Console.WriteLine(eventArgs.Data);lock(output)output.AppendLine(eventArgs.Data);};
        process.ErrorDataReceived+=(_,eventArgs)=>{if(eventArgs.Data is null)return;Console.Error.WriteLine(eventArgs.Data);lock(error)error.AppendLine(eventArgs.Data);};
        if (!process.Start()) throw new InvalidOperationException("Could not start local dependency script: "+scriptPath);
        // Reading starts before waiting so full pipe buffers cannot stall the script; the
        // parameterless WaitForExit also waits for redirected output to drain, and it has no
        // timeout.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        process.WaitForExit();
        if (process.ExitCode!=0)
        {
            // Standard error is preferred as the failure detail, falling back to standard output
            // when nothing was written to error.
            string detail=error.ToString().Trim();
            if (detail.Length==0)detail=output.ToString().Trim();
            throw new InvalidOperationException(
                $"Local dependency script '{Path.GetFileName(scriptPath)}' exited with code {process.ExitCode}."+
                (detail.Length==0?string.Empty:Environment.NewLine+detail));
        }
    }
}
