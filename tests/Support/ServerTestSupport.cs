using System.Reflection;
using WerWirdMillionaer.Licensing;
using WerWirdMillionaer.Presentation;
using WerWirdMillionaer.Stubs.GameServer;
using WerWirdMillionaer.Utils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WerWirdMillionaer.Tests.Support;

/// <summary>Starts the stand-in server and points the program's server origin at it.</summary>
public abstract class ServerTestBase : IDisposable
{
    protected ServerTestBase()
    {
        Server = new StubGameServer();
        ApiEndpoints.ApplyFromServer(Server.ApiBaseUrl, Server.SiteBaseUrl);
        LicenseAccessContext.Clear();
    }

    protected StubGameServer Server { get; }

    /// <summary>Test code only: stands for a licence the real licence server granted (the stand-in never grants one).</summary>
    protected static void GrantLicenceTokenForTest() =>
        LicenseAccessContext.Apply(new LicenseState { AccessToken = "test-token", AccessTokenExpiresUtc = DateTimeOffset.UtcNow.AddHours(1) });

    public void Dispose()
    {
        LicenseAccessContext.Clear();
        Server.Dispose();
    }
}

/// <summary>The views the network game's MultiGameView offers: board, stage display, audience ad break.</summary>
public interface IRecordedStageViews : IStageDisplayView, IAudienceAdBreakView { }

/// <summary>An IGameView that records what the program asks the board and the stage display to show.</summary>
public class RecordingView : DispatchProxy
{
    public List<string> Calls { get; } = new();
    public List<(string Name, object?[] Args)> Received { get; } = new();

    public static (IGameView View, RecordingView Log) Create()
    {
        var view = DispatchProxy.Create<IRecordedStageViews, RecordingView>();
        return (view, (RecordingView)(object)view);
    }

    public bool Saw(string call) { lock (Calls) return Calls.Any(c => c.StartsWith(call, StringComparison.Ordinal)); }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        lock (Calls)
        {
            Received.Add((method!.Name, args ?? Array.Empty<object?>()));
            Calls.Add(method!.Name + "(" + string.Join(",", (args ?? Array.Empty<object?>()).Select(a => a is Array arr ? string.Join("|", arr.Cast<object>()) : a)) + ")");
        }
        if (method.ReturnType == typeof(Task))
            return Task.CompletedTask;
        return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
    }
}

/// <summary>Stands for one of the program's windows (reached through AppWindows): records what it is asked to show.</summary>
public sealed class RecordingWindow : System.Dynamic.DynamicObject
{
    public List<string> Calls { get; } = new();

    public override bool TryInvokeMember(System.Dynamic.InvokeMemberBinder binder, object?[]? args, out object? result)
    {
        Calls.Add(binder.Name + "(" + string.Join(",", args ?? Array.Empty<object?>()) + ")");
        result = null;
        return true;
    }
}
