/*
 * Checks the member loader against a member type defined only for the tests. The element name
 * chooses the type from the assembly that is passed in, and ReadXml already sees the file path. An
 * element that names no known type yields null. A last test covers a command whose redo throws.
 */
using System.Xml;
using TwinCAT.Measurement.ProjectBase;
using Xunit;

namespace TF3520.Tests.Core;

public class ProbeMember : MeasurementMemberBase
{
    /// <summary>
    /// PathWhileReading records FilePath during ReadXml, which lets the test prove that the loader
    /// sets the path before reading.
    /// </summary>
    public string Title, PathWhileReading;

    public override void ReadXml(XmlReader reader)
    {
        PathWhileReading = FilePath;
        Title = reader.GetAttribute("Title");
    }
}

public class MeasurementMemberLoaderTests
{
    [Fact]
    public void ReadsTheMemberTypeNamedByItsElement()
    {
        string file = Path.GetTempFileName();
        try
        {
            File.WriteAllText(file, "<ProbeMember AssemblyName=\"TF3520.Tests.Core\" Title=\"probe\"/>");

            var member = Assert.IsType<ProbeMember>(MeasurementMemberLoader.ReadMember(file, null, typeof(ProbeMember).Assembly));
            Assert.Equal("probe", member.Title);
            Assert.Equal(file, member.PathWhileReading);
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void UnknownMemberTypeGivesNull()
    {
        Assert.Null(MeasurementMemberLoader.ReadMemberFromXmlConfig("<Missing AssemblyName=\"TF3520.Tests.Core\"/>"));
    }

    [Fact]
    public void FailedRedoSkipsTheUndo()
    {
        bool undone = false;
        // Redo throws, and the test expects Undo not to run its action afterwards.
        var command = new MeasurementCommand("set", "ns", v => throw new InvalidOperationException(), v => undone = true);

        Assert.Throws<InvalidOperationException>(command.Redo);
        command.Undo();
        Assert.False(undone);
    }
}
