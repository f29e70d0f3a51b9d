using System.IO.Pipes;

namespace ObleTo.App.Services;

/// <summary>A named mutex gates the first instance; a named pipe of the same name carries a later one's signal.</summary>
public sealed class SingleInstance : IDisposable
{
    private readonly string _name;
    private readonly Mutex _mutex;
    private readonly CancellationTokenSource _stop = new();

    public SingleInstance(string name)
    {
        _name = name;
        _mutex = new Mutex(false, name, out var created);
        IsFirstInstance = created;
    }

    public bool IsFirstInstance { get; }

    /// <summary>Raised on the listener's thread.</summary>
    public event Action? SecondInstanceLaunched;

    public void SignalFirstInstance()
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", _name, PipeDirection.Out);
            pipe.Connect(2000);
        }
        catch
        {
            // The first instance may be exiting; nothing to hand off to.
        }
    }

    /// <summary>Raises SecondInstanceLaunched for each signal until disposed.</summary>
    public void StartListener() => Task.Run(async () =>
    {
        while (!_stop.IsCancellationRequested)
        {
            await using var pipe = new NamedPipeServerStream(_name, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            await pipe.WaitForConnectionAsync(_stop.Token);
            SecondInstanceLaunched?.Invoke();
        }
    });

    public void Dispose()
    {
        _stop.Cancel();
        _mutex.Dispose();
    }
}
