/*
 * Checks MsgUtils persistence: settings saved by one instance come back through Load on another; a
 * bag lacking a property leaves that setting unchanged, even though the host bag throws
 * ArgumentException for an unknown name; and GetClassID reports the type's Guid attribute.
 */
using System;
using System.Runtime.InteropServices;
using EvreRo.Msg.Input.Pipeline.Utils;
using Microsoft.BizTalk.Host;
using Xunit;

public class SettingsTests
{
    [Fact]
    public void SaveThenLoadKeepsSettingsAndMissingPropertyLeavesSettingAsItWas()
    {
        var designer = new MsgUtils { connString = "Server=db", table = "dbo.[Backup]", fieldFilePath = "Folders", fieldkey = "Name", valuekey = "IN" };
        var bag = new PropertyBag();
        designer.Save(bag, true, true);
        var runtime = new MsgUtils();
        runtime.Load(bag, 0);
        Assert.Equal(new[] { "Server=db", "dbo.[Backup]", "Folders", "Name", "IN" },
            new[] { runtime.connString, runtime.table, runtime.fieldFilePath, runtime.fieldkey, runtime.valuekey });

        // Holds only "table", so Load's reads of the other four names all fail.
        var partial = new PropertyBag();
        object table = "Other";
        partial.Write("table", ref table);
        runtime.Load(partial, 0);
        Assert.Equal("Other", runtime.table);
        Assert.Equal("Server=db", runtime.connString);
        Assert.Equal("IN", runtime.valuekey);
    }

    [Fact]
    public void GetClassIdGivesTheGuidAttribute()
    {
        Guid id;
        new MsgUtils().GetClassID(out id);
        // Reads the GuidAttribute string from the type and compares it as a Guid.
        Assert.Equal(new Guid(((GuidAttribute)Attribute.GetCustomAttribute(typeof(MsgUtils), typeof(GuidAttribute))).Value), id);
    }
}
