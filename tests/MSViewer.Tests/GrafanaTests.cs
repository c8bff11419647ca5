using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine;
using Xunit;

public class GrafanaTests
{
    static GrafanaCommunicator Started(string grafana)
    {
        PlayerLoop.Reset();
        var stubs = Path.Combine(Program.RepoRoot, "stubs");
        var path = Environment.GetEnvironmentVariable("PATH");
        if (!path.StartsWith(stubs))
            Environment.SetEnvironmentVariable("PATH", stubs + ":" + Path.Combine(Program.RepoRoot, ".tools") + ":" + path);
        Environment.SetEnvironmentVariable("GRAFANA", grafana);
        var communicator = new GameObject("GrafanaCommunicator").AddComponent<GrafanaCommunicator>();
        PlayerLoop.Frame();
        return communicator;
    }

    [Fact]
    public void AddPanelSampleAddsAPanelToTheDashboard()
    {
        var grafana = Directory.CreateTempSubdirectory("grafana").FullName;
        var source = Path.Combine(Program.RepoRoot, "stubs", "grafana");
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var to = Path.Combine(grafana, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Copy(file, to);
        }
        var communicator = Started(grafana);
        var log = Viewer.Log(() => { communicator.AddPanelSample(); communicator.AddPanelSample(); });
        Assert.Contains("grafana:added panel 2 \"Panel2\" to dashboard dsb_test02", log);
        var board = JsonDocument.Parse(File.ReadAllText(Path.Combine(grafana, "dashboards", "dsb_test02.json")));
        Assert.Equal(new[] { "Panel2", "Panel2" }, board.RootElement.GetProperty("panels").EnumerateArray().Select(p => p.GetProperty("title").GetString()));
    }

    [Fact]
    public void WithoutGrafanaTheErrorsAreLogged()
    {
        var communicator = Started(null);
        var log = Viewer.Log(communicator.AddPanelSample);
        var errors = log.Split("grafana:")[2];
        Assert.Contains("gfnpy.exe", errors);
    }
}
