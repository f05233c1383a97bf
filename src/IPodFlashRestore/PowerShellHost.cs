/*
 * Runs PowerShell scripts in a hidden child process and returns the exit status, standard output
 * and standard error as a ScriptResult. Scripts are passed through -EncodedCommand, so the script
 * text itself never needs quoting on the command line. When elevation is requested and the process
 * is not already an administrator, a consent-prompted wrapper runs the script and passes results
 * back through temp files. Otherwise results come from redirected streams.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;

namespace IPodFlashRestore
{
    internal static class PowerShellHost
    {
        /// <summary>
        /// Builds a single-quoted PowerShell literal by doubling inner quotes, so it's becomes
        /// 'it''s'.
        /// </summary>
        public static string Quote(string value) { return "'" + value.Replace("'", "''") + "'"; }

        public static ScriptResult Run(string script, bool elevated)
        {
            string arguments = Arguments(script);
            if (elevated && !new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) return RunElevated(arguments);
            ProcessStartInfo info = new ProcessStartInfo("powershell.exe", arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process process = Process.Start(info))
            {
                // Stderr is drained asynchronously while stdout is read to the end, so neither
                // pipe can fill up and stall the child before WaitForExit.
                Task<string> error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return new ScriptResult { Ok = process.ExitCode == 0, Output = output.Trim(), Error = error.Result.Trim() };
            }
        }

        private static string Arguments(string script)
        {
            // -EncodedCommand expects Base64 of UTF-16LE text, which is what Encoding.Unicode
            // produces.
            return "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
        }

        // Windows asks for consent; the elevated PowerShell hands output, errors and exit code back through temp files.
        private static ScriptResult RunElevated(string arguments)
        {
            // A fresh GUID per call keeps concurrent elevated runs from sharing result files.
            string stem = Path.Combine(Path.GetTempPath(), "iPodFlashRestore-" + Guid.NewGuid().ToString("N"));
            string wrapper = string.Format("$p=Start-Process powershell.exe -ArgumentList {0} -NoNewWindow -Wait -PassThru -RedirectStandardOutput {1} -RedirectStandardError {2};Set-Content -LiteralPath {3} -Value $p.ExitCode",
                Quote(arguments), Quote(stem + ".out"), Quote(stem + ".err"), Quote(stem + ".code"));
            using (Process process = Process.Start(new ProcessStartInfo("powershell.exe", Arguments(wrapper)) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden }))
                process.WaitForExit();
            string output = ReadAndDelete(stem + ".out"), error = ReadAndDelete(stem + ".err"), code = ReadAndDelete(stem + ".code");
            // Success needs the code file to hold exactly 0; if that file is missing,
            // ReadAndDelete returns an empty string and Ok is false.
            return new ScriptResult { Ok = code == "0", Output = output, Error = error };
        }

        private static string ReadAndDelete(string path)
        {
            // A file the wrapper never wrote reads as empty instead of throwing.
            if (!File.Exists(path)) return "";
            string text = File.ReadAllText(path).Trim();
            File.Delete(path);
            return text;
        }
    }
}
