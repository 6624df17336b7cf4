// Stand-in for runtime.exe, the bundled Node.js: replaces its own process with the machine's node,
// with the same arguments, so stdin, stdout, stderr, exit code and process id are node's.
using System;
using System.Runtime.InteropServices;

static class Runtime
{
    [DllImport("libc", SetLastError = true)]
    static extern int execvp(string file, string[] argv);

    static int Main(string[] args)
    {
        string[] argv = new string[args.Length + 2];
        argv[0] = "node";
        args.CopyTo(argv, 1);
        execvp("node", argv);
        Console.Error.WriteLine("node 启动失败：" + Marshal.GetLastWin32Error());
        return 127;
    }
}
