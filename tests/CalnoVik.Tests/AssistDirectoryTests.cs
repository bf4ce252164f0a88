/*
 * Tests for AssistDirectory. Create should trim the name and the group, give a blank group the
 * default "My computers", and reject blank names, text over 60 characters and control characters.
 * Save should refuse more than 500 entries before touching disk, and Load should return an empty
 * list for a missing file.
 */
namespace CalnoVik.Tests;

public class AssistDirectoryTests
{
    [Fact]
    public void CreateTrimsAndDefaultsTheGroup()
    {
        AssistComputer computer = AssistDirectory.Create("  Lab PC ", "  ");
        Assert.Equal("Lab PC", computer.Name);
        Assert.Equal("My computers", computer.Group);
        Assert.Equal("Office", AssistDirectory.Create(new string('n', 60), " Office ").Group);
    }

    [Fact]
    public void CreateRefusesBadLengthsAndControlCharacters()
    {
        Assert.Throws<ArgumentException>(() => AssistDirectory.Create("   ", ""));
        Assert.Throws<ArgumentException>(() => AssistDirectory.Create(new string('n', 61), ""));
        Assert.Throws<ArgumentException>(() => AssistDirectory.Create("PC", new string('g', 61)));
        Assert.Throws<ArgumentException>(() => AssistDirectory.Create("P\nC", ""));
        Assert.Throws<ArgumentException>(() => AssistDirectory.Create("PC", "Of\u0007fice"));
    }

    [Fact]
    public void SaveRefusesMoreThan500BeforeWriting()
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "assist-directory.dpapi");
        List<AssistComputer> computers = Enumerable.Range(0, 501).Select(i => AssistDirectory.Create("PC" + i, "")).ToList();
        Assert.Throws<InvalidOperationException>(() => new AssistDirectory(path).Save(computers));
        Assert.False(Directory.Exists(Path.GetDirectoryName(path)));
    }

    [Fact]
    public void LoadOfAMissingFileIsEmpty()
    {
        // A random GUID path that was never written stands for a file that does not exist.
        Assert.Empty(new AssistDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).Load());
    }
}
