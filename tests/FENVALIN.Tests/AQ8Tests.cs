using System.Diagnostics;
using FENVALIN.AQ8;
using GARVEDOR.Configuration;
using Shared.Cad;

namespace FENVALIN.Tests;

/// <summary>
/// The AQ8 stand-in, started on a pipe of its own with a copy of stubs/AQ8/example-project.json;
/// lines written to Input are messages it sends to the plug-in.
/// </summary>
public sealed class AQ8StandIn : IDisposable
{
    public static readonly Guid ProjectId = Guid.Parse("3f1c2a9e-7d4b-4c8e-9a51-2b6e0d8f4c11");
    public static readonly Guid SessionId = Guid.Parse("b7e4d2c1-5a3f-4e6b-8c9d-0f1a2b3c4d5e");
    readonly Process process;
    readonly string folder = Directory.CreateTempSubdirectory("fenvalin-aq8-").FullName;

    public AQ8StandIn()
    {
        var project = Path.Combine(folder, "project.json");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/AQ8/example-project.json"), project);
        ConfigurationSettings.Settings.AQ8PipeName = "fenvalin-test-" + Guid.NewGuid().ToString("N");
        process = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "AQ8.dll"), project, "--pipe", ConfigurationSettings.Settings.AQ8PipeName },
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        });
        process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (printed) printed.Add(e.Data); };
        process.BeginOutputReadLine();
        for (int i = 0; i < 100 && !ToAQ8IPC.GetInstance().IsAq8Open(); i++) Thread.Sleep(100);
    }

    public void Send(string line) => process.StandardInput.WriteLine(line);

    readonly List<string> printed = new();

    /// <summary>
    /// Waits for the stand-in to print that it got a message of this type holding these fields, and
    /// takes that line off what it printed; fails after 10 s.
    /// </summary>
    public string WaitFor(string type, params string[] fields)
    {
        for (int i = 0; i < 100; i++, Thread.Sleep(100))
            lock (printed)
            {
                var line = printed.FirstOrDefault(l => l.StartsWith("<- " + type + "|") && fields.All(l.Contains));
                if (line != null && printed.Remove(line)) return line;
            }
        throw new Xunit.Sdk.XunitException($"AQ8 got no {type} with {string.Join(", ", fields)}");
    }

    public void Dispose()
    {
        process.Kill(true);
        process.WaitForExit();
        Directory.Delete(folder, true);
    }
}

[CollectionDefinition("AQ8")]
public class AQ8Collection : ICollectionFixture<AQ8StandIn> { }

[Collection("AQ8")]
public class AQ8Tests(AQ8StandIn aq8)
{
    readonly ToAQ8IPC ipc = ToAQ8IPC.GetInstance();

    [Fact]
    public void Finds_AQ8_its_session_and_the_project_line_items()
    {
        Assert.True(ipc.IsAq8Open());
        Assert.Equal(AQ8StandIn.SessionId, ipc.GetSessionIdFromAQ8());
        Assert.True(ipc.WaitForProjectToOpen(AQ8StandIn.ProjectId));

        var items = ipc.GetLineItemDetails(AQ8StandIn.ProjectId);
        Assert.Equal(new[] { "1", "2", "2", "3" }, items.Select(i => i.LineItemNumber));
        Assert.Equal(2, items[0].Quantity);
        Assert.True(items[2].IsAccessory);
        Assert.Equal("Discontinued", ipc.GetLineItemStatusDetails(AQ8StandIn.ProjectId)[3].Status);
    }

    [Fact]
    public void A_spare_sent_to_AQ8_is_added_and_removed()
    {
        ipc.AddSpare(AQ8StandIn.ProjectId, "S7");
        var spare = ipc.GetLineItemDetails(AQ8StandIn.ProjectId).Single(i => i.LineItemNumber == "S7");
        Assert.True(spare.IsSpare);

        ipc.RemoveLineItem(AQ8StandIn.ProjectId, spare.SubLineItemId);
        Assert.DoesNotContain(ipc.GetLineItemDetails(AQ8StandIn.ProjectId), i => i.LineItemNumber == "S7");
    }

    [Fact]
    public async Task A_schedule_AQ8_sends_raises_DrawSchedule()
    {
        var received = new TaskCompletionSource<DrawScheduleEventArgs>();
        EventHandler<DrawScheduleEventArgs> handler = (s, e) => received.TrySetResult(e);
        ipc.DrawSchedule += handler;
        DrawScheduleEventArgs args;
        try
        {
            aq8.Send("DRAW_SCHEDULE Electrical");
            args = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }
        finally
        {
            ipc.DrawSchedule -= handler;
        }

        var schedule = args.ScheduleData;
        Assert.Equal(ScheduleType.Electrical, schedule.Type);
        Assert.Equal(AQ8StandIn.ProjectId, schedule.ProjectId);
        Assert.Equal("*", schedule.Columns[3].Header);
        Assert.Equal(new[] { "3", "Convection oven", "208", "3" }, schedule.Values[1]);
    }
}

[Collection("AQ8")]
public class ValidationTests
{
    readonly ToAQ8IPC ipc = ToAQ8IPC.GetInstance();
    readonly Validation.Validation validation = Validation.Validation.Instance;

    /// <summary>
    /// What Commands' CheckPluginHandshake does with AQ8's session id; the session info AQ8 sends
    /// reaches SetSessionInfo as in Commands' Ipc_GetAQDSessionInfo.
    /// </summary>
    void Handshake()
    {
        EventHandler<AQDSessionInfoEventArgs> handler = (s, e) => validation.SetSessionInfo(e.SessionInfo);
        ipc.GetAQDSessionInfo += handler;
        try
        {
            validation.InitializeCadBySession(ipc.GetSessionIdFromAQ8().Value);
            Assert.False(validation.WaitForActivation());
        }
        finally
        {
            ipc.GetAQDSessionInfo -= handler;
        }
    }

    [Fact]
    public void The_session_handshake_initializes_without_a_licence()
    {
        Handshake();
        Assert.True(validation.HasInitialized);
        Assert.True(validation.HasValidated);
        Assert.False(validation.HasValidLicense);
    }

    [Fact]
    public void With_the_update_service_refused_no_version_is_valid()
    {
        Handshake();
        Assert.Empty(validation.GetNewVersionInfo());
        Assert.Equal(int.MinValue, validation.GetDaysUntilExpiration(Validation.Validation.GetCurrentVersion()));
    }
}
