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
        // What Commands.Initialize wires for the session info AQ8 sends (ipc_GetAQDSessionInfo,
        // whose message box needs WPF): it goes to Validation.
        ToAQ8IPC.GetInstance().GetAQDSessionInfo += sessionInfo;
    }

    readonly EventHandler<AQDSessionInfoEventArgs> sessionInfo = (s, e) => Validation.Validation.Instance.SetSessionInfo(e.SessionInfo);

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
        ToAQ8IPC.GetInstance().GetAQDSessionInfo -= sessionInfo;
        process.Kill(true);
        process.WaitForExit();
        // The next stand-in is found once the client has seen this one go.
        for (int i = 0; i < 100 && ToAQ8IPC.GetInstance().IsAq8Open(); i++) Thread.Sleep(100);
        Directory.Delete(folder, true);
    }
}

[CollectionDefinition("AQ8")]
public class AQ8Collection : ICollectionFixture<AQ8StandIn> { }

/// <summary>
/// A stand-in of its own, as AQ8 puts a new project in place of the example one.
/// </summary>
[CollectionDefinition("AQ8 new project")]
public class AQ8NewProjectCollection : ICollectionFixture<AQ8StandIn> { }

[Collection("AQ8 new project")]
public class AQ8NewProjectTests(AQ8StandIn aq8)
{
    [Fact]
    public void AQ_on_a_drawing_linked_to_no_project_has_AQ8_open_a_new_project_for_it()
    {
        var d = new Drawing();
        // The first AQSL-AQ of a session only validates it with AQ8.
        if (!Validation.Validation.Instance.HasValidated)
            new Commands.Commands().LoadAQ8();

        new Commands.Commands().LoadAQ8();

        Assert.NotNull(d.Data.BRANONOProjectId);
        aq8.WaitFor("OPEN_NEW_PROJECT", d.Data.BRANONOProjectId.ToString());
    }
}

[Collection("AQ8")]
public class AQ8Tests(AQ8StandIn aq8)
{
    readonly ToAQ8IPC ipc = ToAQ8IPC.GetInstance();

    [Fact]
    public void The_client_reads_the_session_id_AQ8_sends()
    {
        Assert.Equal(AQ8StandIn.SessionId, ipc.GetSessionIdFromAQ8());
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
    /// reaches Validation through the handler the fixture wires.
    /// </summary>
    void Handshake()
    {
        validation.InitializeCadBySession(ipc.GetSessionIdFromAQ8().Value);
        Assert.False(validation.WaitForActivation());
    }

    [Fact]
    public void The_session_handshake_initializes_without_a_licence()
    {
        validation.ResetValidation();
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
