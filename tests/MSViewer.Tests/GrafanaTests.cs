/*
 * Tests GrafanaCommunicator against the stubs/grafana directory. Started puts the repository's
 * stubs and .tools directories at the front of PATH, sets GRAFANA, adds the component and runs one
 * frame; GrafanaCopy copies the grafana tree into a fresh temp directory so every test writes to
 * its own dashboards.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

public class GrafanaTests
{
    static GrafanaCommunicator Started(string grafana)
    {
        PlayerLoop.Reset();
        var stubs = Path.Combine(Program.RepoRoot, "stubs");
        var path = Environment.GetEnvironmentVariable("PATH");
        // PATH is shared by the whole process, so the directories are prepended only once; the
        // colon separator is the Unix one.
        if (!path.StartsWith(stubs))
            Environment.SetEnvironmentVariable("PATH", stubs + ":" + Path.Combine(Program.RepoRoot, ".tools") + ":" + path);
        // A null value removes GRAFANA, as the test without a directory uses.
        Environment.SetEnvironmentVariable("GRAFANA", grafana);
        var communicator = new GameObject("GrafanaCommunicator").AddComponent<GrafanaCommunicator>();
        PlayerLoop.Frame();
        return communicator;
    }

    static string GrafanaCopy()
    {
        var grafana = Directory.CreateTempSubdirectory("grafana").FullName;
        var source = Path.Combine(Program.RepoRoot, "stubs", "grafana");
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var to = Path.Combine(grafana, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Copy(file, to);
        }
        return grafana;
    }

    [Fact]
    public void AddPanelSampleAddsAPanelToTheDashboard()
    {
        var grafana = GrafanaCopy();
        var communicator = Started(grafana);
        var log = Viewer.Log(() => { communicator.AddPanelSample(); communicator.AddPanelSample(); });
        Assert.Contains("grafana:added panel 2 \"Panel2\" to dashboard dsb_test02", log);
        var board = JsonDocument.Parse(File.ReadAllText(Path.Combine(grafana, "dashboards", "dsb_test02.json")));
        // Both calls add a panel titled Panel2, and the dashboard file keeps both.
        Assert.Equal(new[] { "Panel2", "Panel2" }, board.RootElement.GetProperty("panels").EnumerateArray().Select(p => p.GetProperty("title").GetString()));
    }

    [Fact]
    public void WithoutGrafanaTheErrorsAreLogged()
    {
        var communicator = Started(null);
        var log = Viewer.Log(communicator.AddPanelSample);
        // The text after the second grafana: marker holds the errors, which must name gfnpy.exe.
        var errors = log.Split("grafana:")[2];
        Assert.Contains("gfnpy.exe", errors);
    }

    [Fact]
    public async Task OutputLargerThanThePipeIsReadWhole()
    {
        var grafana = GrafanaCopy();
        var tool = Path.Combine(grafana, "env", "Scripts", "gfnpy.exe");
        // The tool is replaced by a script writing 300000 x characters to stdout and 300000 y to
        // stderr, more than a pipe holds, so reading one stream to its end before the other would
        // block; the 60-second wait turns such a hang into a failure.
        File.WriteAllText(tool, "#!/bin/sh\nhead -c 300000 /dev/zero | tr '\\0' x\nhead -c 300000 /dev/zero | tr '\\0' y >&2\n");
        var communicator = Started(grafana);
        var log = await Task.Run(() => Viewer.Log(communicator.AddPanelSample)).WaitAsync(TimeSpan.FromSeconds(60));
        Assert.Contains("grafana:" + new string('x', 300000), log);
        Assert.Contains("grafana:" + new string('y', 300000), log);
    }
}
