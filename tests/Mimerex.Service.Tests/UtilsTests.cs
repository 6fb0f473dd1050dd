/*
 * Checks that LogHelper masks secrets in section data and in connection strings and writes nested
 * collections as braced text, and that UnmanagedStructureWrapper reads back what was written to
 * its memory and refuses to be used after disposal.
 */
using System.Runtime.InteropServices;
using System.Text;
using Mimerex.API.Common.Model.Database;
using Mimerex.Service.Utils;

namespace Mimerex.Service.Tests;

public class UtilsTests
{
    [Fact]
    public void LogHelper_MasksTheSecrets()
    {
        var exception = new Exception();
        LogHelper.FetchSectionInfoIntoException(new tHdSection { sHdSectionName = "Desk", sHdSectionMailboxPassword = "pw", EwsClientSecret = "ews" }, exception);

        // The section name is kept, while the mailbox password and the EWS secret become seven
        // asterisks.
        Assert.Equal(("Desk", "*******", "*******"), (exception.Data["sHdSectionName"], exception.Data["sHdSectionMailboxPassword"], exception.Data["EwsClientSecret"]));
        Assert.Equal("Data Source=db;Password=*****", LogHelper.HidePasswordInConnectionString("Data Source=db;Password=secret"));
        // When a segment is not a key=value pair, the whole string is replaced by five asterisks.
        Assert.Equal("*****", LogHelper.HidePasswordInConnectionString("Password=secret;not a pair"));
    }

    [Fact]
    public void LogHelper_ExpandsNestedCollections()
    {
        var text = new StringBuilder();
        LogHelper.ExpandObject(text, new object[] { new List<int> { 1, 2 }, null, "ab" });

        // A nested list is written inside its own braces, null as nothing and a string as it is.
        Assert.Equal("{{1, 2}, , ab}", text.ToString());
    }

    [Fact]
    public void UnmanagedStructureWrapper_ReadsBackAndRefusesUseAfterDispose()
    {
        var wrapper = new UnmanagedStructureWrapper<int>();
        Marshal.WriteInt32(wrapper.GetPointer(), 42);

        Assert.Equal(42, wrapper.GetValueFromMemory());
        wrapper.Dispose();
        // A second Dispose must not throw; only the later uses do.
        wrapper.Dispose();
        Assert.Throws<ObjectDisposedException>(() => wrapper.GetPointer());
        Assert.Throws<ObjectDisposedException>(() => wrapper.GetValueFromMemory());
    }
}
