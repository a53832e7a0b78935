using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>One host example, loaded in its own context so that it has its own engine, game and plug-in, driven
/// by the commands a user types. Each command's output is returned.</summary>
sealed class World : AssemblyLoadContext
{
    readonly MethodInfo command;
    public readonly string Config;
    public readonly string Started;

    public World(string config = null, params string[] args)
    {
        Config = config ?? Directory.CreateTempSubdirectory().FullName;
        var program = LoadFromAssemblyName(new AssemblyName("Host")).GetType("Program");
        command = program.GetMethod("Do");
        Started = Capture(() => program.GetMethod("Start").Invoke(null, new object[] { args.Concat(new[] { "--config", Config }).ToArray() }));
    }

    /// <summary>A config folder whose file holds the given text before the plug-in starts.</summary>
    public static string ConfigWith(string text)
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        System.IO.File.WriteAllText(Path.Combine(dir, "com.welmedor.lorbetix.cfg"), text);
        return dir;
    }

    protected override Assembly Load(AssemblyName name) =>
        name.Name is "Host" or "Lorbetix" or "Stubs" ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll")) : null;

    public int Port => int.Parse(Started.Trim().Split(':').Last());
    public string File => System.IO.File.ReadAllText(Path.Combine(Config, "com.welmedor.lorbetix.cfg"));
    public string Do(params string[] lines) => Capture(() => { foreach (var line in lines) command.Invoke(null, new object[] { line }); });
    /// <summary>The last status that the commands printed.</summary>
    public string Status(params string[] lines) => Do(lines).Split('\n').Last(l => l.StartsWith("Status: "))["Status: ".Length..].Trim();
    public float Number(string pattern) => float.Parse(Regex.Match(Do("state"), pattern).Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);

    static string Capture(Action action)
    {
        var output = new StringWriter();
        var old = Console.Out;
        Console.SetOut(output);
        try { action(); }
        finally { Console.SetOut(old); }
        return output.ToString();
    }
}
