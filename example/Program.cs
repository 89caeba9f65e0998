using System;
using System.Linq;
using AutoMate.Plugins.Advanced.Execute;

// Calls the library as its callers do, from a second application domain:
//   managed <dll path> <type name> <method name> [arg ...]
//   native|native-unload <library> <function> [arg ...]
static class Program {
    static int Main(string[] args) {
        AppDomain domain = AppDomain.CreateDomain("execute");
        try {
            var execute = (ExecuteFunction)domain.CreateInstanceAndUnwrap(typeof(ExecuteFunction).Assembly.FullName, typeof(ExecuteFunction).FullName);
            bool managed = args[0] == "managed";
            object[] arguments = args.Skip(managed ? 4 : 3).Select(a => int.TryParse(a, out int n) ? n : (object)a).ToArray();
            Console.WriteLine(managed
                ? execute.ExecuteManagedDLLFunction(args[1], args[3], args[2], arguments)
                : execute.ExecuteUnmanagedDLLFunction(args[1], args[2], arguments, arguments.Select(a => a.GetType()).ToArray(), typeof(int), args[0] == "native-unload"));
            return 0;
        }
        catch (Exception exc) {
            Console.WriteLine(exc.Message);
            return 1;
        }
        finally {
            AppDomain.Unload(domain);
        }
    }
}
