/*
 * Tests the execute class by building small assemblies and a native library in a fresh temporary
 * folder, then calling their functions through an instance created in a second application domain.
 * The managed library is compiled lazily and once, after the helper it references, so the managed
 * test depends on that helper being found. The native tests call libc's strlen and a freshly
 * compiled shared object, and afterwards check the process's memory maps.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using AutoMate.Plugins.Advanced.Execute;
using Microsoft.CSharp;
using Xunit;

public class ExecuteFunctionTests {
    static readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
    static readonly Lazy<string> Library = new Lazy<string>(() => {
        string helper = Compile("Helper", "public static class Helper { public static int Twice(int x) { return 2 * x; } }");
        // Run(10, "abc") gives Twice(10) + "abc".Length = 20 + 3 = 23.
        return Compile("Library", "public class Calc { public int Run(int a, string b) { return Helper.Twice(a) + b.Length; } }", helper);
    });

    static string Compile(string name, string source, params string[] references) {
        var options = new CompilerParameters(references, Path.Combine(Folder, name + ".dll"));
        CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(options, source);
        Assert.Empty(results.Errors);
        return options.OutputAssembly;
    }

    // Callers use the class from a second application domain.
    static ExecuteFunction InSecondDomain() {
        // Reusing the current setup information gives the new domain the same base directory, from
        // which it loads the plug-in assembly.
        AppDomain domain = AppDomain.CreateDomain("second", null, AppDomain.CurrentDomain.SetupInformation);
        return (ExecuteFunction)domain.CreateInstanceAndUnwrap(typeof(ExecuteFunction).Assembly.FullName, typeof(ExecuteFunction).FullName);
    }

    [Fact]
    public void ManagedCallFindsItsDependencyInItsFolder() {
        Assert.Equal(23, InSecondDomain().ExecuteManagedDLLFunction(Library.Value, "Run", "Calc", new object[] { 10, "abc" }));
    }

    [Theory]
    [InlineData("Calc", "NoSuchMethod", "NoSuchMethod")]
    [InlineData("NoSuchType", "Run", "NoSuchType")]
    public void ManagedCallNamesWhatIsMissing(string typeName, string methodName, string missing) {
        // Assert.Throws matches only the exact Exception type, not subclasses.
        var error = Assert.Throws<Exception>(() => InSecondDomain().ExecuteManagedDLLFunction(Library.Value, methodName, typeName, new object[0]));
        Assert.Contains(missing, error.Message);
    }

    [Fact]
    public void NativeCall() {
        Assert.Equal(5, InSecondDomain().ExecuteUnmanagedDLLFunction("libc.so.6", "strlen", new object[] { "hello" }, new[] { typeof(string) }, typeof(int), false));
    }

    [Fact]
    public void NativeCallUnloadsTheLibrary() {
        string source = Path.Combine(Folder, "add.c"), library = Path.Combine(Folder, "libadd.so");
        File.WriteAllText(source, "int add3(int a) { return a + 3; }");
        Process.Start("cc", $"-shared -fPIC -o {library} {source}").WaitForExit();
        Assert.Equal(7, InSecondDomain().ExecuteUnmanagedDLLFunction(library, "add3", new object[] { 4 }, new[] { typeof(int) }, typeof(int), true));
        // /proc/self/maps lists every file mapped into this process, so the path is absent only
        // once the library has been unloaded.
        Assert.DoesNotContain(library, File.ReadAllText("/proc/self/maps"));
    }
}
