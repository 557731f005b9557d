using System.Buffers.Binary;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace Fzgx.GameCube.Disc;

/// <summary>Converts RVZ, WIA and GCZ to full ISO images with Dolphin's own DolphinTool.</summary>
public sealed class DolphinToolConverter
{
    private static readonly string[] _convertible = [".rvz", ".wia", ".gcz"];

    private readonly string _toolPath;
    private readonly Func<string, string> _mapPath;

    public DolphinToolConverter(string toolPath, Func<string, string>? mapPath = null)
    {
        ArgumentNullException.ThrowIfNull(toolPath);
        _toolPath = toolPath;
        // The mapper is decided once from the tool path and the OS running this process.
        _mapPath = mapPath ?? DefaultPathMapper(toolPath);
    }

    /// <summary>Whether an image needs conversion before it can be mounted.</summary>
    public static bool NeedsConversion(string imagePath)
        => _convertible.Contains(Path.GetExtension(imagePath), StringComparer.OrdinalIgnoreCase);

    /// <summary>The DolphinTool invocation that converts <paramref name="input"/> into <paramref name="output"/>.</summary>
    public ProcessStartInfo CreateStartInfo(string input, string output)
    {
        ProcessStartInfo startInfo = new(_toolPath)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        // Passed through ArgumentList so paths with spaces reach the tool as single arguments
        // without manual quoting.
        foreach (string argument in new[]
        {
            "convert", "--format=iso",
            "--input=" + _mapPath(input),
            "--output=" + _mapPath(output),
        })
        {
            startInfo.ArgumentList.Add(argument);
        }
        return startInfo;
    }

    /// <summary>
    /// Converts the image to a full ISO at <paramref name="output"/>.
    /// The output is written through a partial file and moved into place at the end, so an
    /// interrupted conversion does not leave a complete-looking image behind.
    /// </summary>
    public async Task ConvertAsync(string input, string output,
        CancellationToken cancellationToken = default)
    {
        if (!File.Exists(input))
        {
            throw new FileNotFoundException($"No disc image at '{input}'.", input);
        }
        // The output directory is created first, since the tool writes the partial file there.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
        string partialFile = output + ".converting";
        // A stale partial file from an earlier interrupted run is removed so it cannot be taken
        // for fresh output.
        File.Delete(partialFile);

        using Process process = Process.Start(CreateStartInfo(input, partialFile))
            ?? throw new InvalidOperationException($"Could not start '{_toolPath}'.");
        // Both streams are drained concurrently before waiting, so a full pipe buffer cannot stall
        // the tool.
        Task<string> errors = process.StandardError.ReadToEndAsync(cancellationToken);
        Task<string> messages = process.StandardOutput.ReadToEndAsync(cancellationToken);
        try
        {
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // A cancelled conversion stops the tool, so it cannot go on writing the partial file.
            process.Kill(entireProcessTree: true);
            process.WaitForExit();
            File.Delete(partialFile);
            throw;
        }
        // A zero exit code without an output file is also treated as failure; the error text is
        // stderr followed by stdout.
        if (process.ExitCode != 0 || !File.Exists(partialFile))
        {
            File.Delete(partialFile);
            string failure = (await errors.ConfigureAwait(false) + await messages.ConfigureAwait(false)).Trim();
            throw new InvalidOperationException($"DolphinTool failed (exit code {process.ExitCode}): {failure}");
        }

        // The move happens only after success, so output exists only as a finished image; an
        // existing file is replaced.
        File.Move(partialFile, output, overwrite: true);
    }

    /// <summary>
    /// The paths DolphinTool receives have to be paths it can open: a Windows build started from Linux
    /// knows only the Windows spelling, which wslpath supplies. Otherwise the host's own full paths are passed.
    /// </summary>
    private static Func<string, string> DefaultPathMapper(string toolPath)
        => toolPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && OperatingSystem.IsLinux()
            ? ToWindowsPath
            : Path.GetFullPath;

    private static string ToWindowsPath(string path)
    {
        path = Path.GetFullPath(path);
        ProcessStartInfo startInfo = new("wslpath") { RedirectStandardOutput = true, UseShellExecute = false };
        startInfo.ArgumentList.Add("-w");
        startInfo.ArgumentList.Add(path);
        using Process process = Process.Start(startInfo) ?? throw new InvalidOperationException("Could not run wslpath.");
        // Output is read to the end before waiting for exit, so the pipe cannot block the child.
        string mapped = process.StandardOutput.ReadToEnd().Trim();
        process.WaitForExit();
        if (process.ExitCode != 0 || mapped.Length == 0)
        {
            throw new InvalidOperationException($"wslpath could not map '{path}'.");
        }
        return mapped;
    }
}
