using TorriBex.Helpers;
using Xunit;

namespace TorriBex.Tests;

/// <summary>
/// The OBJ reader behind the 3D model screen and the patient's 3D preview.
/// </summary>
public class ObjParserTests
{
    private static string NewFolder()
    {
        string dir = Path.Combine(Path.GetTempPath(), "torribex-obj-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public void ReadsOneSubModelPerMaterialWithItsTexture()
    {
        string dir = NewFolder();
        File.WriteAllBytes(Path.Combine(dir, "skin.jpg"), new byte[] { 0xFF, 0xD8, 0xFF });
        File.WriteAllText(Path.Combine(dir, "upper.mtl"), "newmtl skin\nmap_Kd skin.jpg\n");
        File.WriteAllText(Path.Combine(dir, "upper.obj"), string.Join("\n",
            "mtllib upper.mtl",
            "v 0 0 0", "v 1 0 0", "v 1 1 0", "v 0 1 0", "v 0 0 2.5",
            "vt 0 0", "vt 1 0", "vt 1 1", "vt 0 1",
            "f 1 2 5",
            "usemtl skin",
            "f 1/1 2/2 3/3 4/4"));

        var subModels = ObjParser.ParseObjFile(Path.Combine(dir, "upper.obj"));

        Assert.NotNull(subModels);
        Assert.Equal(2, subModels.Count);
        // Faces before any usemtl form an untextured sub-model of their own.
        Assert.Equal(new[] { 0, 1, 2 }, subModels[0].Indices);
        Assert.Equal(2.5f, subModels[0].Verts[2].Z);
        Assert.Equal("", subModels[0].TexturePath);
        // The quad becomes two triangles over four vertices; texture V is flipped.
        var skin = subModels[1];
        Assert.Equal(new[] { 0, 1, 2, 0, 2, 3 }, skin.Indices);
        Assert.Equal(new[] { (0f, 0f), (1f, 0f), (1f, 1f), (0f, 1f) }, skin.Verts.Select(v => (v.X, v.Y)));
        Assert.Equal(new[] { (0f, 1f), (1f, 1f), (1f, 0f), (0f, 0f) }, skin.TexCoords.Select(t => (t.X, t.Y)));
        Assert.Equal(Path.Combine(dir, "skin.jpg"), skin.TexturePath);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("mtllib ../outside.mtl\nv 0 0 0\nf 1 1 1")]
    public void ReturnsNullForAFileItCannotRead(string? content)
    {
        string dir = NewFolder();
        string path = Path.Combine(dir, "lower.obj");
        // No file at all, or a material library outside the model's folder.
        if (content != null) File.WriteAllText(path, content);

        Assert.Null(ObjParser.ParseObjFile(path));
    }
}
