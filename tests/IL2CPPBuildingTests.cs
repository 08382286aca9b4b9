/*
 * Exercises the IL2CPP build helpers: a native build of the example sources that is run and then
 * rebuilt from cached objects, compile-error reporting, picking a builder by name or platform,
 * tool and linker argument paths, and result order in ParallelFor. Root is computed by FindRoot,
 * which also publishes the stubs/il2cpp folder as IL2CPP_ROOT for the builders to find. Sources
 * writes throwaway files into a fresh temp folder for tests that need their own code.
 */
using System;
using System.IO;
using System.Linq;
using NiceIO;
using Unity.IL2CPP.Building;
using Unity.IL2CPP.Common;
using Xunit;

public class IL2CPPBuildingTests
{
    static readonly string Root = FindRoot();

    /// <summary>
    /// Climbs parent directories from the test output folder; if no ancestor holds stubs/il2cpp,
    /// GetDirectoryName eventually returns null and Path.Combine throws.
    /// </summary>
    static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs", "il2cpp")))
            dir = Path.GetDirectoryName(dir);
        Environment.SetEnvironmentVariable("IL2CPP_ROOT", Path.Combine(dir, "stubs", "il2cpp"));
        return dir;
    }

    /// <summary>
    /// Arguments come in name and text pairs and the loop steps by two, so ("main.cpp", text)
    /// writes one file; an odd count reads past the array and throws.
    /// </summary>
    static NPath Sources(params string[] nameAndText)
    {
        // A GUID in the folder name keeps repeated or parallel runs from sharing files.
        var dir = new NPath(Path.Combine(Path.GetTempPath(), "il2cpp-test-" + Guid.NewGuid().ToString("N"))).EnsureDirectoryExists();
        for (int i = 0; i < nameAndText.Length; i += 2)
            dir.Combine(nameAndText[i]).WriteAllText(nameAndText[i + 1]);
        return dir;
    }

    [Fact]
    public void NativeBuildLinksAndRunsThenReusesCachedObjects()
    {
        var sources = new NPath(Path.Combine(Root, "Unity.IL2CPP.Building", "example"));
        // The executable path is unique per run, so no output from an earlier test can satisfy the
        // build.
        var program = Path.Combine(Path.GetTempPath(), "il2cpp-test-" + Guid.NewGuid().ToString("N"));
        var log = new StringWriter();
        var stdout = Console.Out;
        // Console output is captured because the assertion reads the builder's statistics line
        // from it; the finally restores stdout even if a build throws.
        Console.SetOut(log);
        try
        {
            IL2CPPOutputBuilder.BuilderFor("native").Build(program, sources);
            // The log holds the lines of both builds, but a line reporting compiled: 0 can only
            // come from a build that found all four object files already compiled.
            IL2CPPOutputBuilder.BuilderFor("native").Build(program, sources);
        }
        finally
        {
            Console.SetOut(stdout);
        }

        Assert.Contains("ObjectFiles: 4 of which compiled: 0", log.ToString());
        // Running the linked program checks that linking produced a working binary, which prints
        // the sum of 2 and 3.
        var run = Shell.Execute(new Shell.ExecuteArgs { Executable = program, Arguments = "" });
        Assert.Equal("2 + 3 = 5\n", run.StdOut);
    }

    [Fact]
    public void CompileErrorIsReportedThroughBuilderFailedException()
    {
        var sources = Sources("main.cpp", "int main() { return undeclared_name; }");
        // The build must throw, and its message must carry both the compiler's diagnostic naming
        // the undeclared identifier and the invocation that failed.
        var e = Assert.Throws<BuilderFailedException>(() => IL2CPPOutputBuilder.BuilderFor("native").Build(sources.Combine("out").ToString(), sources));
        Assert.Contains("undeclared_name", e.Message);
        Assert.Contains("Invocation was:", e.Message);
    }

    [Fact]
    public void BuildersArePickedByNameAndPlatform()
    {
        Assert.IsType<GccIL2CPPOutputBuilder>(IL2CPPOutputBuilder.BuilderFor("native"));
        Assert.IsType<EmscriptenIL2CPPOutputBuilder>(IL2CPPOutputBuilder.BuilderFor("emscripten"));
        Assert.IsType<ClangIL2CPPOutputBuilder>(IL2CPPOutputBuilder.BuilderFor("Clang"));
        Assert.IsType<MsvcDesktopIL2CPPOutputBuilder>(IL2CPPOutputBuilder.BuilderFor("MsvcDesktop"));
        Assert.IsType<MsvcWinRtIL2CPPOutputBuilder>(IL2CPPOutputBuilder.BuilderFor("MsvcWinRt"));
        // "none" yields null rather than a builder, while a name with no builder throws
        // ArgumentException.
        Assert.Null(IL2CPPOutputBuilder.BuilderFor("none"));
        Assert.Throws<ArgumentException>(() => IL2CPPOutputBuilder.BuilderFor("Nonexistent"));

        // Platform lookup maps iOS to Clang, JavaScript to Emscripten and WinRT to the WinRT MSVC
        // builder; an undefined enum value throws.
        Assert.IsType<ClangIL2CPPOutputBuilder>(IL2CPPOutputBuilder.ForPlatform(Il2CppRuntimePlatform.iOS));
        Assert.IsType<EmscriptenIL2CPPOutputBuilder>(IL2CPPOutputBuilder.ForPlatform(Il2CppRuntimePlatform.JavaScript));
        Assert.IsType<MsvcWinRtIL2CPPOutputBuilder>(IL2CPPOutputBuilder.ForPlatform(Il2CppRuntimePlatform.WinRT));
        Assert.Throws<ArgumentException>(() => IL2CPPOutputBuilder.ForPlatform((Il2CppRuntimePlatform)99));
        // The GCC builder rejects an Emscripten JavaScript toolchain object with
        // NotSupportedException.
        Assert.Throws<NotSupportedException>(() => new GccIL2CPPOutputBuilder(new EmscriptenJavaScript()));
    }

    /// <summary>
    /// Subclass that exposes CompilerExecutableFor so the test can see which executable each source
    /// extension selects.
    /// </summary>
    class ClangTools : ClangIL2CPPOutputBuilder
    {
        public string Compiler(string sourceFile) { return CompilerExecutableFor(new NPath(sourceFile)).ToString(); }
    }

    /// <summary>
    /// Subclass that exposes GetLinkerArgs as an array for searching.
    /// </summary>
    class MsvcLinker : MsvcDesktopIL2CPPOutputBuilder
    {
        public string[] Arguments() { return GetLinkerArgs().ToArray(); }
    }

    [Fact]
    public void ToolPathsNameTheToolAndLibraryPathsAreQuoted()
    {
        // A .c file selects clang and a .cpp file clang++; only the end of the path is checked, so
        // the prefix may vary.
        Assert.EndsWith("/usr/bin/clang", new ClangTools().Compiler("a.c"));
        Assert.EndsWith("/usr/bin/clang++", new ClangTools().Compiler("b.cpp"));
        // The library path contains spaces and parentheses, so it has to appear quoted as a single
        // argument after /LIBPATH:.
        Assert.Contains("/LIBPATH:\"C:\\Program Files (x86)\\Microsoft SDKs\\Windows\\v7.0A\\Lib\\x64\"", new MsvcLinker().Arguments());
    }

    [Fact]
    public void ParallelForKeepsResultsInInputOrder()
    {
        var data = Enumerable.Range(0, 100).ToArray();
        // Assert.Equal compares the sequences element by element, so results reordered by worker
        // threads would fail even with the right values.
        Assert.Equal(data.Select(i => i * i), ParallelFor.RunWithResult(data, i => i * i));
    }
}
