/*
 * Runs the built PrileDor program end to end against a conversion service that the fixture starts
 * as its own process, then checks exit codes, console text and the files left behind. xUnit shares
 * one fixture across all tests of the class. Each test instance gets its own temporary folder,
 * which Dispose deletes. A test writes input files with Write, calls Run or RunWith, and then
 * inspects Files. RunWith copies the program with a generated config and runs it there.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace PrileDor.Tests;

/// <summary>Starts the stand-in conversion service from stubs/ once, on a free loopback port.</summary>
public sealed class ConverterServiceFixture : IDisposable
{
    public string Url { get; }
    private readonly Process service;

    public ConverterServiceFixture()
    {
        // Binding to port 0 lets the OS pick a free port, which is read back and released so the
        // service can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        service = Process.Start(new ProcessStartInfo("dotnet", "ConverterService.dll --urls " + Url)
            { WorkingDirectory = AppContext.BaseDirectory })!;
        using var http = new HttpClient();
        // Any HTTP response, even a 404, ends the wait, because GetAsync throws only when it
        // cannot connect. The filter allows 300 retries at 100 ms each, about 30 seconds. After
        // that the exception escapes and the fixture fails to build.
        for (var tries = 0; ; tries++)
        {
            try { http.GetAsync(Url).Wait(); return; }
            catch (AggregateException) when (tries < 300) { Thread.Sleep(100); }
        }
    }

    public void Dispose()
    {
        // Waiting after Kill makes sure the process has ended and its port is free before the run
        // finishes.
        service.Kill();
        service.WaitForExit();
    }
}

/// <summary>Runs the built program as a user does, in a fresh folder, with its own config.</summary>
public sealed class ProgramTests : IClassFixture<ConverterServiceFixture>, IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so this initializer gives every test a fresh,
    /// empty folder.
    /// </summary>
    private readonly string work = Directory.CreateTempSubdirectory("priledor").FullName;
    private readonly string converterUrl;

    public ProgramTests(ConverterServiceFixture service) => converterUrl = service.Url;

    public void Dispose() => Directory.Delete(work, true);

    private string ProgramWith(string settings)
    {
        var dir = Directory.CreateDirectory(Path.Combine(work, "program")).FullName;
        // Overwrite is true because one test may call Run several times, copying into the same
        // program folder again.
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "PrileDor.*")
                     .Concat(Directory.GetFiles(AppContext.BaseDirectory, "System.*.dll")))
            File.Copy(file, Path.Combine(dir, Path.GetFileName(file)), true);
        // The whole appSettings section comes from the test, so passing an empty string leaves no
        // ConverterUrl key at all.
        File.WriteAllText(Path.Combine(dir, "PrileDor.dll.config"),
            "<configuration><appSettings>" + settings + "</appSettings></configuration>");
        return dir;
    }

    private (int Code, string Output) RunWith(string settings, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet")
            { WorkingDirectory = work, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(ProgramWith(settings), "PrileDor.dll"));
        foreach (var arg in args)
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Standard error is read in the background while standard output is read here, so neither
        // pipe can fill up and stall the child. The error text is appended after the output.
        var errors = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd() + errors.Result;
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    private (int Code, string Output) Run(params string[] args) =>
        RunWith($"<add key=\"ConverterUrl\" value=\"{converterUrl}\" />", args);

    private void Write(string name, string text) =>
        File.WriteAllText(Path.Combine(work, name), text);

    private string[] Files(string folder = "") =>
        Directory.GetFiles(Path.Combine(work, folder)).Select(Path.GetFileName).Order().ToArray()!;

    [Fact]
    public void ConvertsEveryXmlFileOfTheFolderAndGoesOnAfterARefusal()
    {
        Write("a b.xml", "<Racun><Id>1</Id></Racun>");
        Write("c.xml", "ni xml");
        Write("d.xml", "<Racun><Id>2</Id></Racun>");

        var (code, output) = Run();

        Assert.Equal(0, code);
        Assert.Contains("[3/3]", output);
        Assert.Contains(">> Napaka : Data at the root level is invalid.", output);
        // Splitting on the marker gives one more part than there are occurrences. Two successes
        // give 3 parts, so the count is 2.
        Assert.Equal(2, output.Split(">> Pretvorba uspešna").Length - 1);
        // The names are sorted. Invalid c.xml yields no result file, yet d.xml after it is still
        // converted.
        Assert.Equal(["a b.xml", "c.xml", "d.xml", "pretvorjen_a b.xml", "pretvorjen_d.xml"], Files());
        Assert.Contains("<!--Pretvorjeno iz d.xml, odjemalec v1.21.0324.48863-->",
            File.ReadAllText(Path.Combine(work, "pretvorjen_d.xml")));
    }

    [Fact]
    public void InputAndOutputOptionsChooseTheFilesAndAFixedNameOnlyForOneInput()
    {
        Directory.CreateDirectory(Path.Combine(work, "in"));
        Directory.CreateDirectory(Path.Combine(work, "out"));
        Write("in/one.xml", "<Racun/>");
        Write("in/two.xml", "<Racun/>");

        Assert.Equal(0, Run("-i", "in/one.xml", "-o", "out/fixed.xml").Code);
        Assert.Equal(["fixed.xml"], Files("out"));

        File.Delete(Path.Combine(work, "out/fixed.xml"));
        // With a folder as input, the fixed output name is refused with exit code 255, and the out
        // folder must stay empty.
        var (code, output) = Run("-i", "in/", "-o", "out/fixed.xml");
        Assert.Equal(255, code);
        Assert.Contains("Nedovoljeno eksplicitno definirati ime izhodne datoteke (fixed.xml)", output);
        Assert.Empty(Files("out"));

        Assert.Equal(0, Run("-i", "in", "-o", "out").Code);
        Assert.Equal(["pretvorjen_one.xml", "pretvorjen_two.xml"], Files("out"));
    }

    [Fact]
    public void RegexOptionsNameTheResultFromTheInputName()
    {
        Write("2024-01.xml", "<Racun/>");

        // For "2024-01.xml", group 1 is "2024" and group 2 is "01", so "racun_$2_$1.xml" becomes
        // "racun_01_2024.xml".
        Assert.Equal(0, Run("-rx", @"^(\d+)-(\d+)\.xml$", "-rr", "racun_$2_$1.xml").Code);

        Assert.Equal(["2024-01.xml", "racun_01_2024.xml"], Files());
    }

    [Fact]
    public void HelpVersionAndUnknownOptionsConvertNothing()
    {
        Write("a.xml", "<Racun/>");

        var help = Run("-h").Output;
        foreach (var option in new[] { "-i <i>", "-o <o>", "-rx <rx>", "-rr <rr>" })
            Assert.Contains(option, help);
        Assert.Contains("\n1.21.0324.48863\n", Run("--version").Output);
        var unknown = Run("-x", "a.xml").Output;
        Assert.Contains("'-x' was not matched", unknown);
        Assert.Contains("Usage:", unknown);

        Assert.Equal(["a.xml"], Files());
    }

    [Fact]
    public void WithoutConverterUrlTheProgramStopsWith255()
    {
        var (code, output) = RunWith("");

        Assert.Equal(255, code);
        Assert.Contains("Oddaljen naslov do pretvornika eSlog dokumentov ni definiran.", output);
    }

    [Fact]
    public void RequestsGoThroughTheConfiguredProxy()
    {
        Write("a.xml", "<Racun/>");

        // The .invalid host cannot resolve. A result file can therefore appear only if the request
        // went to the Proxy address, which is the fixture's service.
        RunWith("<add key=\"ConverterUrl\" value=\"http://pretvornik.invalid\" />" +
            $"<add key=\"Proxy\" value=\"{converterUrl}\" />");

        Assert.Equal(["a.xml", "pretvorjen_a.xml"], Files());
    }
}
