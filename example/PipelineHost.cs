// The start: does BizTalk Server's part for a receive pipeline holding MsgUtils, and no more.
// Usage: PipelineHost.exe PORTNAME FILE... name=value...
using System;
using System.IO;
using System.Linq;
using EvreRo.Msg.Input.Pipeline.Utils;
using Microsoft.BizTalk.Host;

public static class PipelineHost
{
    private const string SystemProperties = "http://schemas.microsoft.com/BizTalk/2003/system-properties";

    public static void Main(string[] args)
    {
        // Settings from the command line reach the running component only through a saved bag: the
        // designer loads them and saves them, and a second instance loads that bag.
        var designer = new MsgUtils();
        Console.WriteLine(designer.Name + " " + designer.Version + ": " + designer.Description);
        var settings = new PropertyBag();
        // args[0] is the port name; an argument holding '=' is a setting, split at its first '=',
        // so "a=b=c" sets a to "b=c".
        foreach (var arg in args.Skip(1).Where(a => a.Contains("=")))
        {
            object value = arg.Substring(arg.IndexOf('=') + 1);
            settings.Write(arg.Substring(0, arg.IndexOf('=')), ref value);
        }
        designer.Load(settings, 0);
        var saved = new PropertyBag();
        designer.Save(saved, true, true);
        var component = new MsgUtils();
        component.Load(saved, 0);

        using (var stdout = Console.OpenStandardOutput())
        {
            // Every other argument is a file, run in order, with each output body appended to
            // standard output.
            foreach (var file in args.Skip(1).Where(a => !a.Contains("=")))
            {
                var msg = new Message(File.ReadAllBytes(file));
                // Each message carries the port name and the file's full path in its context.
                msg.Context.Write("ReceivePortName", SystemProperties, args[0]);
                msg.Context.Write("ReceivedFileName", SystemProperties, Path.GetFullPath(file));
                component.Execute(null, msg).BodyPart.Data.CopyTo(stdout);
            }
        }
    }
}
