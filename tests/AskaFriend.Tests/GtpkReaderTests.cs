using System.IO.Compression;
using System.Reflection;
using System.Text;
using AskaFriend.Services;
using Xunit;

namespace AskaFriend.Tests;

public class GtpkReaderTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("gtpk").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string WriteFile(string name, byte[] bytes)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>Writes a patch file the way the translator's tool does: magic, 8 reserved bytes, XOR-ed zlib stream.</summary>
    private string WriteGtpk(string json)
    {
        var key = (byte[])typeof(GtpkReader).GetField("XorKey", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        using var zlib = new MemoryStream();
        using (var z = new ZLibStream(zlib, CompressionLevel.Optimal))
            z.Write(Encoding.UTF8.GetBytes(json));
        var payload = zlib.ToArray();
        for (int i = 0; i < payload.Length; i++)
            payload[i] ^= key[i % key.Length];
        return WriteFile("aska_cz_patch.dat", [.. "GTPK"u8, .. new byte[8], .. payload]);
    }

    [Fact]
    public void Reads_back_the_json_of_a_gtpk_file()
    {
        const string json = "{\"translations\":{\"menu.start\":\"Začít hru\"}}";
        var path = WriteGtpk(json);

        Assert.True(GtpkReader.IsGtpkFile(path));
        Assert.Equal(json, GtpkReader.ReadPatchData(path));
    }

    [Fact]
    public void Recognises_only_files_that_start_with_the_magic()
    {
        Assert.False(GtpkReader.IsGtpkFile(WriteFile("short.dat", "GTP"u8.ToArray())));
        Assert.False(GtpkReader.IsGtpkFile(WriteFile("other.dat", "{\"translations\":{}}"u8.ToArray())));
        Assert.False(GtpkReader.IsGtpkFile(Path.Combine(_dir, "missing.dat")));
    }

    [Fact]
    public void Refuses_a_truncated_file_or_a_wrong_magic()
    {
        Assert.Throws<InvalidDataException>(() => GtpkReader.ReadPatchData(WriteFile("short.dat", "GTPK1234567"u8.ToArray())));
        Assert.Throws<InvalidDataException>(() => GtpkReader.ReadPatchData(WriteFile("bad.dat", "GTPX12345678xyz"u8.ToArray())));
    }
}
