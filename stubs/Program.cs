// Stands in for the FileSync coordination server, its UDP rendezvous and its realtime hub,
// none of which is part of this project. It is a small working replacement that listens on
// 127.0.0.1 only, keeps its state in memory and answers from what the clients reported.
// See the README, "Replacement server".
namespace FileSync.Stubs;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        StubOptions options;
        try
        {
            options = StubOptions.Parse(args);
        }
        catch (ArgumentException ex)
        {
            Console.Error.WriteLine(ex.Message);
            Console.Error.WriteLine(StubOptions.Usage);
            return 2;
        }

        await using var app = StubServer.Create(options);
        await app.RunAsync();
        return 0;
    }
}

/// <summary>The replacement server's command line.</summary>
public sealed class StubOptions
{
    public const string Usage =
        "usage: FileSync.Stubs --share NAME=KEY [--share NAME=KEY ...] [--http-port 5080] [--udp-port 5081]\n" +
        "                      [--update-version V --update-package PATH.zip] [--models DIR] [--relay-only]";

    /// <summary>Share name → API key. A request names its share by its key, so keys are unique.</summary>
    public Dictionary<string, string> Shares { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>0 lets the system pick a free port.</summary>
    public int HttpPort { get; set; } = 5080;
    public int UdpPort { get; set; } = 5081;
    public string? UpdateVersion { get; set; }
    public string? UpdatePackage { get; set; }
    /// <summary>A folder of *.onnx files; its version is version.txt's first line, else the folder's name.</summary>
    public string? ModelsDir { get; set; }
    /// <summary>Answer every Connect with ConnectError, so clients fall back to the relay.</summary>
    public bool RelayOnly { get; set; }

    public static StubOptions Parse(string[] args)
    {
        var options = new StubOptions();
        for (var i = 0; i < args.Length; i++)
        {
            string Value() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{args[i]} needs a value.");
            switch (args[i])
            {
                case "--share":
                    var share = Value();
                    var eq = share.IndexOf('=');
                    if (eq <= 0 || eq == share.Length - 1)
                        throw new ArgumentException($"--share takes NAME=KEY, not '{share}'.");
                    options.Shares[share[..eq]] = share[(eq + 1)..];
                    break;
                case "--http-port": options.HttpPort = int.Parse(Value()); break;
                case "--udp-port": options.UdpPort = int.Parse(Value()); break;
                case "--update-version": options.UpdateVersion = Value(); break;
                case "--update-package": options.UpdatePackage = Value(); break;
                case "--models": options.ModelsDir = Value(); break;
                case "--relay-only": options.RelayOnly = true; break;
                default: throw new ArgumentException($"Unknown argument '{args[i]}'.");
            }
        }
        if (options.Shares.Count == 0)
            throw new ArgumentException("At least one --share NAME=KEY is needed.");
        if (options.Shares.Values.Distinct(StringComparer.Ordinal).Count() != options.Shares.Count)
            throw new ArgumentException("Each share needs its own key: the HTTP calls name the share by its key.");
        if ((options.UpdateVersion is null) != (options.UpdatePackage is null))
            throw new ArgumentException("--update-version and --update-package go together.");
        return options;
    }
}
